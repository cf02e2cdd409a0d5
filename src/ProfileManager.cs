/*
 * Stores sync profiles and their per-profile mapping lists as indented JSON under the user's
 * application-data folder, with one profiles file and a mappings folder holding one file per
 * profile id. Each change reads the whole list from disk, edits it in memory and writes the whole
 * list back, so the paths are the only state kept. Reads give an empty list when a file is missing
 * or cannot be read or parsed, while writes let exceptions propagate.
 */
using Newtonsoft.Json;
using SelveLor.Models;

namespace SelveLor.Services
{
    public class ProfileManager
    {
        private readonly string _dataDir;
        private readonly string _profilesFile;
        private readonly string _mappingsDir;

        public ProfileManager()
        {
            _dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelveLor");
            _mappingsDir = Path.Combine(_dataDir, "mappings");
            _profilesFile = Path.Combine(_dataDir, "profiles.json");

            // Creating both folders up front lets later writes assume they exist; this does
            // nothing if the folders are already there.
            Directory.CreateDirectory(_dataDir);
            Directory.CreateDirectory(_mappingsDir);
        }

        public List<SyncProfile> GetProfiles()
        {
            // Any failure, including malformed JSON, yields an empty list, and a JSON null also
            // becomes an empty list.
            try
            {
                if (!File.Exists(_profilesFile)) return [];
                var json = File.ReadAllText(_profilesFile);
                return JsonConvert.DeserializeObject<List<SyncProfile>>(json) ?? [];
            }
            catch { return []; }
        }

        public void SaveProfiles(List<SyncProfile> profiles)
        {
            var json = JsonConvert.SerializeObject(profiles, Formatting.Indented);
            File.WriteAllText(_profilesFile, json);
        }

        public SyncProfile? GetProfile(string id)
        {
            return GetProfiles().FirstOrDefault(p => p.Id == id);
        }

        public void AddProfile(SyncProfile profile)
        {
            var profiles = GetProfiles();
            profiles.Add(profile);
            SaveProfiles(profiles);
        }

        public void UpdateProfile(SyncProfile profile)
        {
            var profiles = GetProfiles();
            // When no profile has this id, nothing is written.
            var idx = profiles.FindIndex(p => p.Id == profile.Id);
            if (idx >= 0)
            {
                profiles[idx] = profile;
                SaveProfiles(profiles);
            }
        }

        public void DeleteProfile(string id)
        {
            // An unknown id still rewrites the file, unchanged apart from formatting.
            var profiles = GetProfiles().Where(p => p.Id != id).ToList();
            SaveProfiles(profiles);

            var mappingFile = Path.Combine(_mappingsDir, $"{id}.json");
            if (File.Exists(mappingFile)) File.Delete(mappingFile);
        }

        public void UpdateLastSync(string profileId)
        {
            var profiles = GetProfiles();
            var profile = profiles.FirstOrDefault(p => p.Id == profileId);
            if (profile != null)
            {
                // The round-trip "o" format keeps local time with its offset.
                profile.LastSync = DateTime.Now.ToString("o");
                SaveProfiles(profiles);
            }
        }

        public List<SyncMapping> GetMappings(string profileId)
        {
            try
            {
                var file = Path.Combine(_mappingsDir, $"{profileId}.json");
                if (!File.Exists(file)) return [];
                var json = File.ReadAllText(file);
                return JsonConvert.DeserializeObject<List<SyncMapping>>(json) ?? [];
            }
            catch { return []; }
        }

        public void SaveMappings(string profileId, List<SyncMapping> mappings)
        {
            var file = Path.Combine(_mappingsDir, $"{profileId}.json");
            File.WriteAllText(file, JsonConvert.SerializeObject(mappings, Formatting.Indented));
        }

        public void AddOrUpdateMapping(SyncMapping mapping)
        {
            var mappings = GetMappings(mapping.ProfileId);
            // A stored mapping matching on either id is replaced by the first match, so a new
            // Outlook id with an existing CyterenId overwrites that entry rather than adding one.
            var idx = mappings.FindIndex(m => m.OutlookEntryId == mapping.OutlookEntryId || m.CyterenId == mapping.CyterenId);
            if (idx >= 0)
                mappings[idx] = mapping;
            else
                mappings.Add(mapping);
            SaveMappings(mapping.ProfileId, mappings);
        }

        public string GenerateId()
        {
            // The hex tick count is followed by the first 8 hex characters of a hyphen-free GUID,
            // which separates ids made in the same tick.
            return $"{DateTime.Now.Ticks:x}{Guid.NewGuid().ToString("N")[..8]}";
        }
    }
}
