using NLog;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MilaTra.Models;
using MelteTia.Models;

namespace MilaTra
{
    public class SharedUserManager : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly string _sharedFilePath;
        private readonly string _sharedDirectory;
        private FileSystemWatcher _watcher;

        /// <summary>
        /// Raised on a watcher thread, not on the caller's thread, with the freshly loaded list.
        /// </summary>
        public event Action<List<User>> UsersUpdated;

        private readonly object _lockObject = new object();
        /// <summary>
        /// Saves and loads wait on this semaphore, so they never overlap within this instance.
        /// </summary>
        private readonly SemaphoreSlim _fileSemaphore = new SemaphoreSlim(1, 1);
        private bool _disposed = false;
        /// <summary>
        /// The timestamp of the last save or successful load. Files that are not newer than this
        /// are skipped by LoadUsersAsync.
        /// </summary>
        private DateTime _lastKnownUpdate = DateTime.MinValue;

        public SharedUserManager(string fileName = "shared_users.json")
        {
            _sharedDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalviDex");
            Directory.CreateDirectory(_sharedDirectory);

            _sharedFilePath = Path.Combine(_sharedDirectory, fileName);

            InitializeWatcher();

            Logger.Info($"SharedUserManager initialized with file path: {_sharedFilePath}");
        }

        private void InitializeWatcher()
        {
            try
            {
                // The watcher sees every .json file in the directory. OnFileChanged then keeps
                // only events for the shared file. A save moves a temporary file into place, which
                // is seen as a file created or renamed rather than changed.
                _watcher = new FileSystemWatcher(_sharedDirectory, "*.json")
                {
                    NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.FileName,
                    EnableRaisingEvents = true
                };

                _watcher.Changed += OnFileChanged;
                _watcher.Created += OnFileChanged;
                _watcher.Renamed += OnFileChanged;

                Logger.Info("FileSystemWatcher initialized successfully");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to initialize FileSystemWatcher");
            }
        }

        private async void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            // async void: exceptions have no caller to reach, so everything below is caught and
            // logged here.
            if (e.FullPath != _sharedFilePath || _disposed) return;

            try
            {
                // A short wait so the writer can finish before the file is read. One save can
                // raise several Changed events.
                await Task.Delay(100);

                var users = await LoadUsersAsync();
                // A null result means the file was not newer than the last known update, or could
                // not be read or checked. That is what stops this instance's own save from raising
                // UsersUpdated again.
                if (users != null)
                {
                    Logger.Debug($"File change detected, loaded {users.Count} users");
                    UsersUpdated?.Invoke(users);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error processing file change notification");
            }
        }

        public async Task<bool> SaveUsersAsync(List<User> users)
        {
            if (_disposed) return false;

            await _fileSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                var sharedData = new SharedUserData
                {
                    Version = 1,
                    LastUpdated = DateTime.UtcNow,
                    Users = users ?? new List<User>()
                };

                // The first serialization has CheckSum unset. The hash is taken over this text,
                // and LoadUsersAsync rebuilds the same text to check it.
                string json = JsonConvert.SerializeObject(sharedData, Formatting.Indented);

                // Compute checksum AFTER serializing the data without the checksum
                sharedData.CheckSum = ComputeCheckSum(json);

                // Serialize again with checksum included
                string finalJson = JsonConvert.SerializeObject(sharedData, Formatting.Indented);

                // The data is written to a temporary file first, then moved into place, so readers
                // never see a half-written shared file.
                string tempFile = _sharedFilePath + ".tmp";
                File.WriteAllText(tempFile, finalJson);

                // File.Replace swaps it in at once, so a reader never finds the file missing.
                if (File.Exists(_sharedFilePath))
                    File.Replace(tempFile, _sharedFilePath, null);
                else
                    File.Move(tempFile, _sharedFilePath);

                // Recording this timestamp makes the watcher's reload of this same write return
                // null.
                _lastKnownUpdate = sharedData.LastUpdated;

                Logger.Info($"Successfully saved {users?.Count ?? 0} users to shared file");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to save users to shared file");
                return false;
            }
            finally
            {
                _fileSemaphore.Release();
            }
        }

        public async Task<List<User>> LoadUsersAsync()
        {
            if (_disposed) return new List<User>();

            await _fileSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!File.Exists(_sharedFilePath))
                {
                    Logger.Info("Shared users file does not exist, returning empty list");
                    return new List<User>();
                }

                string json = File.ReadAllText(_sharedFilePath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    Logger.Info("Shared users file is empty, returning empty list");
                    return new List<User>();
                }

                var sharedData = JsonConvert.DeserializeObject<SharedUserData>(json);
                if (sharedData == null)
                {
                    Logger.Warn("Failed to deserialize shared user data");
                    return new List<User>();
                }

                // Returns null, not an empty list, to mean "nothing new", as it does for a file that
                // can't be read or fails its check. An empty list means the file is missing or empty.
                if (sharedData.LastUpdated <= _lastKnownUpdate)
                {
                    return null;
                }

                // IMPORTANT: Checksum validation
                // The original checksum was computed WITHOUT the checksum field
                // So we need to recreate the original data without checksum to validate it
                var dataForChecksum = new SharedUserData
                {
                    Version = sharedData.Version,
                    LastUpdated = sharedData.LastUpdated,
                    Users = sharedData.Users
                    // Note: CheckSum is intentionally NOT included
                };

                var dataForChecksumJson = JsonConvert.SerializeObject(dataForChecksum, Formatting.Indented);
                var expectedChecksum = ComputeCheckSum(dataForChecksumJson);

                // On a mismatch the caller gets null, so no list without users is passed on, and
                // _lastKnownUpdate stays unchanged.
                if (sharedData.CheckSum != expectedChecksum)
                {
                    Logger.Warn("Checksum mismatch detected, file may be corrupted");
                    return null;
                }

                _lastKnownUpdate = sharedData.LastUpdated;
                Logger.Info($"Successfully loaded {sharedData.Users?.Count ?? 0} users from shared file");
                return sharedData.Users ?? new List<User>();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to load users from shared file");
                return null;
            }
            finally
            {
                _fileSemaphore.Release();
            }
        }
        /// <summary>
        /// Blocks on the async version. Both methods wait on the same semaphore, so they must not
        /// be nested.
        /// </summary>
        public bool SaveUsers(List<User> users)
        {
            return SaveUsersAsync(users).GetAwaiter().GetResult();
        }

        public List<User> LoadUsers()
        {
            return LoadUsersAsync().GetAwaiter().GetResult();
        }

        private string ComputeCheckSum(string data)
        {
            using (var sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(data));
                return Convert.ToBase64String(hash);
            }
        }

        public bool IsFileAccessible()
        {
            try
            {
                // A missing file counts as accessible, because the next save creates it.
                if (!File.Exists(_sharedFilePath)) return true;

                using (var fs = File.Open(_sharedFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public void Dispose()
        {
            if (_disposed) return;

            // The flag is set first so that watcher events already in progress return early.
            _disposed = true;

            try
            {
                if (_watcher != null)
                {
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Changed -= OnFileChanged;
                    _watcher.Dispose();
                    _watcher = null;
                }

                // The semaphore is disposed here, so calls already waiting on it may throw. Later
                // calls return early because of the _disposed check.
                _fileSemaphore?.Dispose();

                Logger.Info("SharedUserManager disposed successfully");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error during SharedUserManager disposal");
            }
        }
    }
}
