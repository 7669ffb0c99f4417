/*
 * Plain holder for two display flags and a user id.
 */
using Newtonsoft.Json;

namespace Core {
    public class UserSettings {
        public bool ShowSetup;
        public bool ShowTips;

        public string user_id;
    }
}
