/*
 * Data record for an account, holding a Guid identifier, a username, an email, a role string, and
 * creation and update timestamps.
 */
using System;

namespace MelteTia.Models
{
    public class User
    {
        public Guid UserId { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string Role { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
