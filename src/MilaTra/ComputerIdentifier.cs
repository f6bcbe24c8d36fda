/*
 * Derives a machine identifier by reading four hardware values through WMI queries, joining them
 * with '|' and returning a URL-safe Base64 SHA-256 digest of the result. Each reader catches its
 * own errors and returns null, which GetUniqueComputerId replaces with a fixed placeholder, so a
 * missing value changes the hash but does not stop it. If an exception still reaches
 * GetUniqueComputerId, it hashes a value built from the machine name and tick count instead.
 * GetShortComputerId truncates the digest, and GetComputerInfo formats the raw values next to both
 * IDs. Nothing is cached, so every call runs the queries again.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace MilaTra
{
    /// <summary>
    /// Generates a unique, stable identifier for this computer
    /// Uses multiple hardware identifiers to ensure uniqueness across computers
    /// </summary>
    public static class ComputerIdentifier
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets a unique, stable identifier for this computer
        /// This ID remains consistent across application restarts
        /// </summary>
        /// <returns>A unique hash that identifies this computer</returns>
        public static string GetUniqueComputerId()
        {
            try
            {
                Logger.Debug("🖥️ COMPUTER ID: Generating unique computer identifier...");

                // Collect multiple hardware identifiers for uniqueness
                string processorId = GetProcessorId();
                Logger.Debug($"📊 Processor ID: {processorId ?? "NULL"}");

                string systemUuid = GetSystemUuid();
                Logger.Debug($"📊 System UUID: {systemUuid ?? "NULL"}");

                string motherboardSerial = GetMotherboardSerial();
                Logger.Debug($"📊 Motherboard Serial: {motherboardSerial ?? "NULL"}");

                string biosSerial = GetBiosSerial();
                Logger.Debug($"📊 BIOS Serial: {biosSerial ?? "NULL"}");

                // Combine identifiers (handle null values gracefully)
                var combinedId = string.Join("|", 
                    processorId ?? "UNKNOWN_CPU",
                    systemUuid ?? "UNKNOWN_UUID", 
                    motherboardSerial ?? "UNKNOWN_MB",
                    biosSerial ?? "UNKNOWN_BIOS"
                );

                // The placeholders keep four slots in a fixed order, so a board with no usable
                // serial gives "cpu|uuid|UNKNOWN_MB|bios". Changing the order, the separator or
                // any placeholder text changes the ID of every machine.
                Logger.Debug($"📊 Combined ID: {combinedId}");

                // Create consistent hash
                var computerHash = CreateSha256Hash(combinedId);
                
                // A SHA-256 digest is 32 bytes, which is 44 Base64 characters with one '=' pad, so
                // the returned ID is 43 characters.
                Logger.Info($"✅ COMPUTER ID: Generated unique computer identifier: {computerHash}");
                return computerHash;
            }
            catch (Exception ex)
            {
                Logger.Error($"❌ COMPUTER ID ERROR: Failed to generate computer identifier: {ex.Message}");
                Logger.Error($"Stack trace: {ex.StackTrace}");

                // Fallback: use machine name + timestamp for uniqueness
                var fallbackId = $"FALLBACK_{Environment.MachineName}_{Environment.TickCount}";
                // TickCount counts milliseconds since the system started, so this fallback differs
                // on each call and after each restart, unlike the hardware path.
                Logger.Warn($"⚠️ COMPUTER ID FALLBACK: Using fallback identifier: {fallbackId}");
                return CreateSha256Hash(fallbackId);
            }
        }

        /// <summary>
        /// Gets the processor ID (unique per CPU)
        /// </summary>
        private static string GetProcessorId()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("Select ProcessorID From Win32_processor"))
                {
                    // The method returns inside the loop, so only the first processor object is
                    // read. Other sockets are ignored, and a null ProcessorID is returned as it is
                    // rather than trying the next object.
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        // Returning from inside these using blocks still disposes the object first
                        // and then the searcher.
                        using (obj)
                        {
                            return obj["ProcessorID"] as string;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"⚠️ Failed to get Processor ID: {ex.Message}");
            }
            // Reached when the query yields no rows or throws.
            return null;
        }

        /// <summary>
        /// Gets the system UUID (unique per computer)
        /// </summary>
        private static string GetSystemUuid()
        {
            try
            {
                // The UUID has no placeholder filtering, so whatever the firmware reports goes
                // into the hash, including null.
                using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        using (obj)
                        {
                            return obj["UUID"] as string;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"⚠️ Failed to get System UUID: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Gets the motherboard serial number
        /// </summary>
        private static string GetMotherboardSerial()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        using (obj)
                        {
                            var serial = obj["SerialNumber"] as string;
                            // Blank values and the two common firmware placeholder strings are
                            // skipped, ignoring case, and the loop moves on to the next board
                            // object. This keeps machines that share a placeholder from sharing
                            // this slot.
                            if (!string.IsNullOrWhiteSpace(serial) && 
                                !serial.Equals("To Be Filled By O.E.M.", StringComparison.OrdinalIgnoreCase) &&
                                !serial.Equals("Not Specified", StringComparison.OrdinalIgnoreCase))
                            {
                                return serial;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"⚠️ Failed to get Motherboard Serial: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Gets the BIOS serial number
        /// </summary>
        private static string GetBiosSerial()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        using (obj)
                        {
                            var serial = obj["SerialNumber"] as string;
                            // Same filter as the motherboard reader, applied to BIOS serials.
                            if (!string.IsNullOrWhiteSpace(serial) && 
                                !serial.Equals("To Be Filled By O.E.M.", StringComparison.OrdinalIgnoreCase) &&
                                !serial.Equals("Not Specified", StringComparison.OrdinalIgnoreCase))
                            {
                                return serial;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"⚠️ Failed to get BIOS Serial: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Creates a SHA256 hash from the input string
        /// </summary>
        private static string CreateSha256Hash(string input)
        {
            try
            {
                using (var sha256 = SHA256.Create())
                {
                    // Encoding as UTF-8 makes the digest depend only on the string's characters
                    // and not on any platform default encoding.
                    var inputBytes = Encoding.UTF8.GetBytes(input);
                    var hashBytes = sha256.ComputeHash(inputBytes);
                    
                    // Convert to URL-safe Base64 for compactness
                    return Convert.ToBase64String(hashBytes).Replace("+", "-").Replace("/", "_").TrimEnd('=');
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"❌ Failed to create SHA256 hash: {ex.Message}");
                // Callers then receive the raw joined hardware string or fallback text instead of
                // a 43-character digest.
                return input; // Return original string as fallback
            }
        }

        /// <summary>
        /// Gets a shorter, more readable computer identifier
        /// </summary>
        /// <returns>A shorter computer identifier (first 16 characters)</returns>
        public static string GetShortComputerId()
        {
            var fullId = GetUniqueComputerId();
            // The first 16 of the 43 digest characters carry 96 bits (16 × 6). The length check
            // only matters for shorter unhashed input returned by CreateSha256Hash.
            return fullId.Length > 16 ? fullId.Substring(0, 16) : fullId;
        }

        /// <summary>
        /// Gets detailed information about the computer identification
        /// </summary>
        /// <returns>Detailed computer identification information</returns>
        public static string GetComputerInfo()
        {
            try
            {
                var info = new StringBuilder();
                info.AppendLine("🖥️ Computer Identification Details:");
                info.AppendLine($"   Machine Name: {Environment.MachineName}");
                // Each reader runs here and again inside GetUniqueComputerId and
                // GetShortComputerId, so every WMI query runs three times per call.
                info.AppendLine($"   Processor ID: {GetProcessorId() ?? "Not Available"}");
                info.AppendLine($"   System UUID: {GetSystemUuid() ?? "Not Available"}");
                info.AppendLine($"   Motherboard Serial: {GetMotherboardSerial() ?? "Not Available"}");
                info.AppendLine($"   BIOS Serial: {GetBiosSerial() ?? "Not Available"}");
                // The two IDs come from separate calls, so on the tick-count fallback path the
                // Unique and Short lines can disagree.
                info.AppendLine($"   Unique ID: {GetUniqueComputerId()}");
                info.AppendLine($"   Short ID: {GetShortComputerId()}");
                
                return info.ToString();
            }
            catch (Exception ex)
            {
                Logger.Error($"❌ Failed to get computer info: {ex.Message}");
                // A failure is returned as text rather than thrown, so callers can display the
                // result directly.
                return $"Error getting computer info: {ex.Message}";
            }
        }
    }
}
