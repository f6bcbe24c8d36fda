using System;
using System.Collections.Generic;
using MelteTia.Models;

namespace MilaTra.Models
{
    /// <summary>
    /// Contents of the shared user list file. CheckSum covers the file's text as written without it.
    /// </summary>
    public class SharedUserData
    {
        public int Version { get; set; }
        public DateTime LastUpdated { get; set; }
        public List<User> Users { get; set; }
        public string CheckSum { get; set; }
    }
}
