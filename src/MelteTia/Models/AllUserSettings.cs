/*
 * Bundles the blacklist, whitelist, computer-user and access-window lists into one object.
 */
using System.Collections.Generic;

namespace MelteTia.Models
{
    public class AllUserSettings
    {
        public List<Blacklist> blacklists { get; set; }
        public List<Whitelist> whitelists { get; set; }
        public List<ComputerUser> computerUsers { get; set; }
        public List<WebsiteAccessWindow> accessWindows { get; set; }

        /// <summary>
        /// Every list starts empty, so callers can add or iterate without null checks unless a
        /// setter later replaces a list with null.
        /// </summary>
        public AllUserSettings()
        {
            blacklists = new List<Blacklist>();
            whitelists = new List<Whitelist>();
            computerUsers = new List<ComputerUser>();
            accessWindows = new List<WebsiteAccessWindow>();
        }

    }
}
