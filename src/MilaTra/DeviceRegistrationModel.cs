/*
 * Holds a device's id, type and name as plain settable strings, with no validation.
 */
namespace MilaTra
{
    public class DeviceRegistrationModel
    {
        public string DeviceId { get; set; }
        public string DeviceType { get; set; }
        public string Name { get; set; }
    }
}
