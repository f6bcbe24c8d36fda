/*
 * Declares the whitelist and blacklist entry records, each holding an id, a URL, an owning user
 * Guid and timestamps.
 */
using System;

namespace MelteTia.Models
{
    public class Whitelist
    {
        public Guid WhitelistId { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// New whitelist entries start unapproved until IsApproved is set.
        /// </summary>
        public bool IsApproved { get; set; } = false;
        public Guid ChildUserId { get; set; }

        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

    }

    public class Blacklist
    {
        public Guid BlacklistId { get; set; }
        public string Url { get; set; }
        public Guid UserId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
