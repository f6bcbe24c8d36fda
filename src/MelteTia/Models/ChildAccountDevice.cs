/*
 * Data record that ties an account to a device, holding the device's name, OS and id and the
 * computer login username used on it.
 */
using System;

namespace MelteTia.Models
{
    public class ChildAccountDevice
    {
        public string ChildAccountId { get; set; }
        public int Id { get; set; }
        public Guid UserId { get; set; }
        public string DeviceName { get; set; }
        public string ComputerLoginUsername { get; set; }
        public string DeviceOS { get; set; }
        public string DeviceId { get; set; }
    }
}
