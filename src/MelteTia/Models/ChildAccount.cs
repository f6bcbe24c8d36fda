/*
 * Plain data record for a child account, carrying a Guid id, a parent id, a stored password hash,
 * display and contact fields, and creation and update timestamps.
 */
using System;

namespace MelteTia.Models
{
    public class ChildAccount
    {
        public Guid Id { get; set; }
        public string parent_id { get; set; }
        public string username { get; set; }
        public string hashed_password { get; set; }
        public string display_name { get; set; }
        public string role { get; set; }
        public string email { get; set; }
        public string profile_photo { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
