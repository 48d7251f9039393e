/*
 * Persists app data under the platform directories given by FileSystem. Icons are stored as PNG
 * files in CacheDirectory/CMIconCache. Settings are kept in CMStorage.json and the message queue
 * in MessageQ.json. Load methods fall back to a second directory and then to an empty default, so
 * callers get a value even when no file exists. ClearStorage removes only the CacheDirectory
 * settings folder and nulls App.Instance.Api.Cache, leaving the icons and the AppData queue in
 * place.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;
namespace TeltaBex
{
    public class StorageModel
    {
        /// <summary>
        /// Cache of icons that we've downloaded
        /// </summary>
        private List<IconCache>? mIconCache;
        public List<IconCache>? IconCache { get => mIconCache; }


        /// <summary>
        /// Load an icon from local storage
        /// </summary>
        /// <param name="Name">Name of the icon to load</param>
        /// <returns></returns>
        public async Task<byte[]?> LoadIcon(string Name)
        {
            // Stays null when the file is missing or the read fails, and that null is what the
            // caller gets back.
            byte[]? Image = null;
            try
            {
                // The folder is created here so it exists for later saves. A read still throws,
                // and is logged, when the icon file itself is absent.
                if (!Directory.Exists(Path.Combine(FileSystem.CacheDirectory, "CMIconCache")))
                    Directory.CreateDirectory(Path.Combine(FileSystem.CacheDirectory, "CMIconCache"));

                // The icon name maps directly to a file name. For example, Name "abc" reads
                // CMIconCache/abc.png.
                Image = await File.ReadAllBytesAsync(Path.Combine(Path.Combine(FileSystem.CacheDirectory, "CMIconCache"), Name + ".png"));
            }
            catch (Exception ex)
            {
                App.Instance.Api.ErrorHandler(ex.ToString(), LogItemTypeEnum.General);
            }
            return Image;
        }


        /// <summary>
        /// Check whether the specified icon is in the local cache
        /// </summary>
        /// <param name="Name">Name of the icon to check</param>
        /// <returns></returns>
        public async Task<bool> CheckIcon(string Name)
        {
            try
            {
                if (!Directory.Exists(Path.Combine(FileSystem.CacheDirectory, "CMIconCache")))
                    Directory.CreateDirectory(Path.Combine(FileSystem.CacheDirectory, "CMIconCache"));

                // Tests only that the file exists, not what it contains.
                if (File.Exists(Path.Combine(Path.Combine(FileSystem.CacheDirectory, "CMIconCache"), Name + ".png"))) return true;
            }
            catch (Exception ex)
            {
                // On failure the error is logged and the method reports the icon as absent.
                App.Instance.Api.ErrorHandler(ex.ToString(), LogItemTypeEnum.General);
            }
            return false;
        }

        /// <summary>
        /// Save the specified icon in the icon cache
        /// </summary>
        /// <param name="Image">Byte stream for the image itself</param>
        /// <param name="Name">Name of the image (UID basically)</param>
        public async Task SaveIcon(byte[] Image, string Name)
        {
            try
            {
                if (!Directory.Exists(Path.Combine(FileSystem.CacheDirectory, "CMIconCache")))
                    Directory.CreateDirectory(Path.Combine(FileSystem.CacheDirectory, "CMIconCache"));

                // Overwrites any icon with the same name. Unlike LoadIcon, failures here are
                // dropped without logging.
                await File.WriteAllBytesAsync(Path.Combine(Path.Combine(FileSystem.CacheDirectory, "CMIconCache"), Name + ".png"), Image);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Save the local cache to storage
        /// </summary>
        /// <returns></returns>
        public async Task SaveToStorage()
        {
            try
            {
                // Serializes the whole Cache object. If ClearStorage has set it to null, the text
                // written is "null", which LoadFromStorage later turns into a new CacheModel.
                string lSettingsToSave = JsonConvert.SerializeObject(App.Instance.Api.Cache);
                if (!Directory.Exists(Path.Combine(FileSystem.CacheDirectory, "CMStorage")))
                    Directory.CreateDirectory(Path.Combine(FileSystem.CacheDirectory, "CMStorage"));

                // Written synchronously, replacing any earlier CMStorage.json in CacheDirectory.
                File.WriteAllText(Path.Combine(Path.Combine(FileSystem.CacheDirectory, "CMStorage"), "CMStorage.json"), lSettingsToSave);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Save the message Q to storage
        /// </summary>
        /// <returns></returns>
        public async Task SaveMessageQToStorage()
        {
            try
            {
                // The queue is stored under AppDataDirectory, unlike the settings file, so
                // ClearStorage does not remove it.
                string lQueueToSave = JsonConvert.SerializeObject(App.Instance.Api.mMsgQ);

                if (!Directory.Exists(Path.Combine(FileSystem.AppDataDirectory, "CMStorage")))
                    Directory.CreateDirectory(Path.Combine(FileSystem.AppDataDirectory, "CMStorage"));

                await File.WriteAllTextAsync(Path.Combine(Path.Combine(FileSystem.AppDataDirectory, "CMStorage"), "MessageQ.json"), lQueueToSave);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Load the message Q from storage
        /// </summary>
        /// <returns></returns>
        public async Task LoadMessageQFromStorage()
        {
            // Remains empty when neither file exists, which skips deserialization below.
            string Raw = "";
            ObservableCollection<ApiAccess.MessageQueue>? lResult = null;
            try
            {
                // AppDataDirectory, where SaveMessageQToStorage writes, is tried first, and an older
                // copy under CacheDirectory only when no file exists there.
                var lFile = Path.Combine(Path.Combine(FileSystem.AppDataDirectory, "CMStorage"), "MessageQ.json");
                if (File.Exists(lFile))
                {
                    Raw = await File.ReadAllTextAsync(lFile);
                }
                else
                {
                    lFile = Path.Combine(Path.Combine(FileSystem.CacheDirectory, "CMStorage"), "MessageQ.json");
                    if (File.Exists(lFile))
                    {
                        Raw = await File.ReadAllTextAsync(lFile);
                    }
                }
                if (!string.IsNullOrEmpty(Raw))
                {
                    lResult = JsonConvert.DeserializeObject<ObservableCollection<ApiAccess.MessageQueue>>(Raw);
                }
            }
            catch (Exception ex) { ex.ToString(); }
            // Guarantees mMsgQ is never left null: a missing file, bad JSON or a "null" document
            // all give an empty collection.
            if (lResult == null) lResult = new ObservableCollection<ApiAccess.MessageQueue>();
            for (int i = 0; i < lResult.Count; i++)
            {
                // Every loaded item is cleared of its sending flag, so an item saved while marked
                // as sending comes back as not sending.
                lResult[i].IsSending = false;
            }
            // Replaces the whole in-memory queue rather than merging with it.
            App.Instance.Api.mMsgQ = lResult;
        }



        /// <summary>
        /// Load the cache from storage
        /// </summary>
        /// <returns></returns>
        public async Task<CacheModel> LoadFromStorage()
        {
            string Raw = "";
            CacheModel lResult = new CacheModel();
            try
            {
                // CacheDirectory, where SaveToStorage writes, is tried first. AppDataDirectory is
                // read only when that file is absent.
                var lFile = Path.Combine(Path.Combine(FileSystem.CacheDirectory, "CMStorage"), "CMStorage.json");
                if (File.Exists(lFile))
                {
                    Raw = File.ReadAllText(lFile);
                }
                else
                {
                    lFile = Path.Combine(Path.Combine(FileSystem.AppDataDirectory, "CMStorage"), "CMStorage.json");
                    if (File.Exists(lFile))
                    {
                        Raw = File.ReadAllText(lFile);
                    }
                }
                if (!string.IsNullOrEmpty(Raw))
                {
                    // Can return null, for example for the text "null". Parse errors are caught
                    // below.
                    lResult = JsonConvert.DeserializeObject<CacheModel>(Raw);
                }
            }
            catch (Exception ex) { ex.ToString(); }
            // The fallback carries the property initializers, such as isHTTPs true and Follow
            // FollowOn.
            if (lResult == null) lResult = new CacheModel();
            return lResult;
        }
        /// <summary>
        /// Clear the local storage
        /// </summary>
        /// <returns></returns>
        public async Task<bool> ClearStorage()
        {
            var Result = false;
            try
            {
                var lDir = Path.Combine(FileSystem.CacheDirectory, "CMStorage");
                if (Directory.Exists(lDir))
                {
                    // Recursive, so CMStorage.json and anything else in that folder go.
                    // CMIconCache and the AppData queue file are untouched.
                    Directory.Delete(lDir, recursive: true);
                }
                // Set to true even when the folder did not exist, so true means nothing is left to
                // delete.
                Result = true;
                // After this, Cache is null until reassigned. A following SaveToStorage would
                // write "null".
                App.Instance.Api.Cache = null;

            }
            catch (Exception) { }

            return Result;
        }
    }
}
