/*
 * Holds a uid, a token and a device id as public string fields.
 */
namespace MilaTra
{
    public class AccountInfo
    {

        public string uid;
        public string token;
        public string deviceId;
    }

}
