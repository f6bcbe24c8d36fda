using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;

namespace MilaTra
{
    /// <summary>
    /// The child user mappings (Windows username -> portal user id), kept in a JSON file in the same shared folder
    /// as SharedUserManager's list.
    /// </summary>
    public class UserStorage
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly string _filePath;
        private readonly Dictionary<string, string> _users = new Dictionary<string, string>();

        public UserStorage(string fileName)
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalviDex");
            Directory.CreateDirectory(directory);
            _filePath = Path.Combine(directory, fileName);

            try
            {
                if (File.Exists(_filePath))
                    _users = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_filePath)) ?? _users;
            }
            catch (Exception ex)
            {
                // An unreadable file starts an empty mapping, which the next save replaces.
                Logger.Error(ex, $"Failed to load user mappings from {_filePath}");
            }
        }

        /// <summary>
        /// Adds the user, or replaces the id of a user already there.
        /// </summary>
        public void SetUser(string username, string userId)
        {
            _users[username] = userId;
        }

        public void SaveToDisk()
        {
            File.WriteAllText(_filePath, JsonConvert.SerializeObject(_users, Formatting.Indented));
            Logger.Info($"Saved {_users.Count} user mappings to {_filePath}");
        }

        public Dictionary<string, string> GetAllUsers()
        {
            return new Dictionary<string, string>(_users);
        }
    }
}
