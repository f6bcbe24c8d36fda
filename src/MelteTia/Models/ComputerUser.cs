/*
 * Pairs a local computer username with an account identifier string.
 */
namespace MelteTia.Models
{
    public class ComputerUser
    {

        public string computer_username { get; set; }
        public string jalvidex_user_id { get; set; }
    }

}
