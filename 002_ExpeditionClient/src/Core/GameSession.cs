/*
 * Keeps one persistent session object for the client, created after the first scene loads or taken
 * over from a scene, and gives it camera, API-client and scene-flow companions. Awake reads the
 * sign-in token and selected character id from PlayerPrefs. Start restores that character's
 * pending solo and shop commands from JSON in PlayerPrefs, and every character switch restores
 * them again. Expedition and dungeon snapshots, together with the restore and command flags, make
 * up lock properties that stop a different character from being selected. Every change goes
 * through PublishStateChanged. An identity change also bumps IdentityRevision and clears all
 * per-character state.
 */
using System;
using UnityEngine;
using System.Linq;

namespace Expedition.Client.Core
{
    /// <summary>
    /// The early execution order runs this Awake before scripts with default order, so the token
    /// and selected id are loaded before other scene components read them.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    [DisallowMultipleComponent]
    public sealed class GameSession : MonoBehaviour
    {
        public const string TokenPreferenceKey = "expedition_token";
        public const string SelectedCharacterPreferenceKey = "expedition_selected_character_id";
        /// <summary>
        /// The key combines a hash of the API base URL with the character id, so a saved command
        /// restores only for the same server and character. A null URL is hashed as an empty
        /// string.
        /// </summary>
        public static string SoloCommandPreferenceKey(int characterId, string apiBaseUrl) =>
            "fenvovio.solo_command." + Hash128.Compute(apiBaseUrl ?? string.Empty) + "." + characterId;

        /// <summary>
        /// GetComponent runs on every read, and the URL is null when there is no
        /// ExpeditionApiClient. The key follows the current selectedCharacterId, so a read made
        /// after the id changes targets the new character.
        /// </summary>
        private string SoloPreferenceKey => SoloCommandPreferenceKey(selectedCharacterId, GetComponent<ExpeditionApiClient>()?.ApiBaseUrl);
        private string ShopPreferenceKey => ShopCommandPreferenceKey(selectedCharacterId, GetComponent<ExpeditionApiClient>()?.ApiBaseUrl);
        public static string ShopCommandPreferenceKey(int characterId, string apiBaseUrl) =>
            "fenvovio.shop_command." + Hash128.Compute(apiBaseUrl ?? string.Empty) + "." + characterId;

        private static GameSession instance;
        /// <summary>
        /// Reading Instance creates the runtime on demand, so it is set even before the
        /// AfterSceneLoad hook has run.
        /// </summary>
        public static GameSession Instance { get { EnsureRuntime(); return instance; } }

        private string token;
        private int selectedCharacterId;
        public string Token { get { return token; } }
        public bool IsAuthenticated { get { return !string.IsNullOrEmpty(token); } }
        public int SelectedCharacterId { get { return selectedCharacterId; } }
        public CharacterData SelectedCharacter { get; private set; }
        public CharacterStateData CharacterState { get; private set; }
        public int InspectedForgeItemId { get; set; }
        public AccountData Account { get; private set; }
        public ExpeditionSnapshot ActiveExpedition { get; private set; }
        public ExpeditionSnapshot LastCompletedExpedition { get; private set; }
        public bool IsExpeditionRestorePending { get; private set; }
        public bool HasActiveExpedition { get { return ActiveExpedition != null && !ActiveExpedition.IsCompleted; } }
        public SoloCommandData PendingSoloCommand { get; private set; }
        public ShopCommandData PendingShopCommand { get; private set; }
        /// <summary>
        /// A pending shop command is not part of this lock. TrySelectCharacter checks it
        /// separately.
        /// </summary>
        public bool IsCombatLocked { get { return HasActiveExpedition || IsExpeditionRestorePending || PendingSoloCommand != null; } }
        public DungeonSnapshot ActiveDungeon { get; private set; }
        public bool IsDungeonRestorePending { get; private set; }
        public bool IsDungeonCommandPending { get; private set; }
        public bool IsDungeonLocked => (ActiveDungeon != null && ActiveDungeon.HasSession) || IsDungeonRestorePending || IsDungeonCommandPending;
        public bool IsActivityLocked { get { return IsCombatLocked || IsDungeonLocked; } }
        /// <summary>
        /// Both revisions start at 1 and only ever increase by one.
        /// </summary>
        private int identityRevision = 1;
        private int stateRevision = 1;
        public int IdentityRevision { get { return identityRevision; } }
        public int StateRevision { get { return stateRevision; } }

        public event Action StateChanged;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void CreateRuntime()
        {
            EnsureRuntime();
        }

        /// <summary>
        /// A GameSession already present in a loaded scene is taken over instead of building a
        /// second host. Otherwise AddComponent runs Awake at once, and Awake already assigns
        /// instance.
        /// </summary>
        private static void EnsureRuntime()
        {
            if (instance != null) return;
            GameSession existing = FindAnyObjectByType<GameSession>();
            if (existing != null) { instance = existing; EnsureCompanions(existing.gameObject); return; }
            GameObject host = new GameObject("Expedition Core Runtime");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<GameSession>();
            EnsureCompanions(host);
        }

        private static void EnsureCompanions(GameObject host)
        {
            if (host.GetComponent<PresentationCamera>() == null) host.AddComponent<PresentationCamera>();
            if (host.GetComponent<ExpeditionApiClient>() == null) host.AddComponent<ExpeditionApiClient>();
            if (host.GetComponent<SceneFlowController>() == null) host.AddComponent<SceneFlowController>();
        }

        private void Awake()
        {
            // A duplicate destroys its whole GameObject, including any companions on it.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            DontDestroyOnLoad(gameObject);
            token = PlayerPrefs.GetString(TokenPreferenceKey, string.Empty);
            // A negative stored id is clamped to 0, which means no character is selected.
            selectedCharacterId = Mathf.Max(0, PlayerPrefs.GetInt(SelectedCharacterPreferenceKey, 0));
        }

        private void Start()
        {
            RestorePendingSoloCommand();
        }

        /// <summary>
        /// Both commands are cleared first, so a missing or rejected entry never leaves the
        /// previous character's command in memory.
        /// </summary>
        private void RestorePendingSoloCommand()
        {
            PendingSoloCommand = null;
            PendingShopCommand = null;
            if (selectedCharacterId <= 0)
            {
                return;
            }

            string serialized = PlayerPrefs.GetString(SoloPreferenceKey, string.Empty);
            if (!string.IsNullOrEmpty(serialized))
            {
                try
                {
                    SoloCommandData restored = JsonUtility.FromJson<SoloCommandData>(serialized);
                    // Only valid data for the selected character is kept. For example, a stored
                    // character_id of 7 while 9 is selected is discarded.
                    if (restored != null && restored.IsValid && restored.character_id == selectedCharacterId)
                    {
                        PendingSoloCommand = restored;
                    }
                }
                catch (ArgumentException) { }
                // Entries that failed to parse, were invalid or belonged to another character are
                // deleted so they are not read again.
                if (PendingSoloCommand == null)
                {
                    PlayerPrefs.DeleteKey(SoloPreferenceKey);
                }
            }

            serialized = PlayerPrefs.GetString(ShopPreferenceKey, string.Empty);
            if (!string.IsNullOrEmpty(serialized))
            {
                try
                {
                    ShopCommandData restored = JsonUtility.FromJson<ShopCommandData>(serialized);
                    if (restored != null && restored.IsValid && restored.character_id == selectedCharacterId)
                    {
                        PendingShopCommand = restored;
                    }
                }
                catch (ArgumentException) { }
                if (PendingShopCommand == null)
                {
                    PlayerPrefs.DeleteKey(ShopPreferenceKey);
                }
            }
            // When both commands restore, the solo command wins. The shop command is dropped from
            // memory only, and its saved entry stays.
            if (PendingSoloCommand != null)
            {
                PendingShopCommand = null;
            }
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Null clears the command and its saved entry. A non-null command throws if it is invalid,
        /// belongs to another character, a solo command is pending, or a different request_id is
        /// already pending. The same request_id replaces the stored copy.
        /// </summary>
        public void SetPendingShopCommand(ShopCommandData command)
        {
            if (command != null && (!command.IsValid || command.character_id != selectedCharacterId || PendingSoloCommand != null ||
                                    (PendingShopCommand != null && PendingShopCommand.request_id != command.request_id)))
            {
                throw new InvalidOperationException("Resolve the current command before submitting another.");
            }
            PendingShopCommand = command;
            if (command == null) PlayerPrefs.DeleteKey(ShopPreferenceKey);
            else PlayerPrefs.SetString(ShopPreferenceKey, JsonUtility.ToJson(command));
            PlayerPrefs.Save();
            PublishStateChanged();
        }

        /// <summary>
        /// Works like SetPendingShopCommand, but is blocked by a pending shop command instead.
        /// </summary>
        public void SetPendingSoloCommand(SoloCommandData command)
        {
            if (command != null && (!command.IsValid || command.character_id != selectedCharacterId || PendingShopCommand != null ||
                                    (PendingSoloCommand != null && PendingSoloCommand.request_id != command.request_id)))
            {
                throw new InvalidOperationException("Resolve the current command before submitting another.");
            }
            PendingSoloCommand = command;
            if (command == null) PlayerPrefs.DeleteKey(SoloPreferenceKey);
            else PlayerPrefs.SetString(SoloPreferenceKey, JsonUtility.ToJson(command));
            PlayerPrefs.Save();
            PublishStateChanged();
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        /// <summary>
        /// A different token, compared ordinally, wipes all character and activity state and the
        /// saved selection. The same token only refreshes Account. The check runs before null is
        /// turned into empty, so a null newToken counts as a change even when the current token is
        /// empty.
        /// </summary>
        public void BeginAuthenticatedSession(string newToken, AccountData account)
        {
            bool changedIdentity = !string.Equals(token, newToken, StringComparison.Ordinal);
            token = newToken == null ? string.Empty : newToken;
            Account = account;
            if (changedIdentity)
            {
                selectedCharacterId = 0;
                SelectedCharacter = null;
                CharacterState = null;
                InspectedForgeItemId = 0; ActiveExpedition = null; LastCompletedExpedition = null; PendingSoloCommand = null; PendingShopCommand = null; IsExpeditionRestorePending = false;
                ActiveDungeon = null; IsDungeonRestorePending = false; IsDungeonCommandPending = false;
                identityRevision += 1;
                PlayerPrefs.DeleteKey(SelectedCharacterPreferenceKey);
            }
            PlayerPrefs.SetString(TokenPreferenceKey, token);
            PlayerPrefs.Save();
            PublishStateChanged();
        }

        /// <summary>
        /// Replaces only Account and keeps the token, the selection and activity state.
        /// </summary>
        public void RestoreAuthenticatedAccount(AccountData account)
        {
            Account = account;
            PublishStateChanged();
        }

        /// <summary>
        /// Clears memory and the saved token and selection. Saved command entries are not deleted,
        /// so they restore if that character is selected again later.
        /// </summary>
        public void ClearAuthentication()
        {
            token = string.Empty;
            Account = null;
            selectedCharacterId = 0;
            SelectedCharacter = null;
            CharacterState = null;
            InspectedForgeItemId = 0; ActiveExpedition = null; LastCompletedExpedition = null; PendingSoloCommand = null; PendingShopCommand = null; IsExpeditionRestorePending = false;
            ActiveDungeon = null; IsDungeonRestorePending = false; IsDungeonCommandPending = false;
            identityRevision += 1;
            PlayerPrefs.DeleteKey(TokenPreferenceKey);
            PlayerPrefs.DeleteKey(SelectedCharacterPreferenceKey);
            PlayerPrefs.Save();
            PublishStateChanged();
        }

        /// <summary>
        /// Returns false for null or a non-positive id. While any activity or shop order is
        /// pending, only the already-selected id is accepted. Selecting that id again swaps in the
        /// new CharacterData and keeps all activity state.
        /// </summary>
        public bool TrySelectCharacter(CharacterData character)
        {
            if (character == null || character.id <= 0) return false;
            if ((IsActivityLocked || PendingShopCommand != null) && character.id != selectedCharacterId) return false;
            bool changed = selectedCharacterId != character.id;
            selectedCharacterId = character.id;
            SelectedCharacter = character;
            if (changed)
            {
                identityRevision += 1;
                CharacterState = null;
                InspectedForgeItemId = 0;
                ActiveExpedition = null; LastCompletedExpedition = null; PendingSoloCommand = null; PendingShopCommand = null; IsExpeditionRestorePending = false;
                ActiveDungeon = null; IsDungeonRestorePending = false; IsDungeonCommandPending = false;
            }
            // Has to follow the id change and the wipe, because the preference keys read the new
            // selectedCharacterId.
            if (changed) RestorePendingSoloCommand();

            PlayerPrefs.SetInt(SelectedCharacterPreferenceKey, selectedCharacterId);
            PlayerPrefs.Save();
            PublishStateChanged();
            return true;
        }

        /// <summary>
        /// Binds the saved id to the matching roster entry and drops cached state, but keeps
        /// activity state and IdentityRevision. If no entry matches, everything is cleared. When
        /// there is no id or the roster is null, it returns false without clearing.
        /// </summary>
        public bool TryRestoreSelectedCharacter(CharacterData[] roster)
        {
            if (selectedCharacterId <= 0 || roster == null) return false;
            foreach (CharacterData candidate in roster)
            {
                if (candidate == null || candidate.id != selectedCharacterId) continue;
                SelectedCharacter = candidate;
                CharacterState = null;
                InspectedForgeItemId = 0;
                PublishStateChanged();
                return true;
            }
            ClearSelectedCharacter();
            return false;
        }

        /// <summary>
        /// Does nothing when nothing is selected, so no revision bump or event happens.
        /// </summary>
        public void ClearSelectedCharacter()
        {
            if (selectedCharacterId == 0 && SelectedCharacter == null) return;
            selectedCharacterId = 0;
            SelectedCharacter = null;
            CharacterState = null;
            InspectedForgeItemId = 0;
            ActiveExpedition = null; LastCompletedExpedition = null; PendingSoloCommand = null; PendingShopCommand = null; IsExpeditionRestorePending = false;
            ActiveDungeon = null; IsDungeonRestorePending = false; IsDungeonCommandPending = false;
            identityRevision += 1;
            PlayerPrefs.DeleteKey(SelectedCharacterPreferenceKey);
            PlayerPrefs.Save();
            PublishStateChanged();
        }

        /// <summary>
        /// Publishes only on a real change.
        /// </summary>
        public void SetExpeditionRestorePending(bool pending)
        {
            if (IsExpeditionRestorePending == pending) return;
            IsExpeditionRestorePending = pending;
            PublishStateChanged();
        }

        /// <summary>
        /// Ignores states for any character other than the selected one. Equipment is copied onto
        /// the character object before it is stored, so SelectedCharacter carries it.
        /// </summary>
        public void ApplyCharacterState(CharacterStateData state)
        {
            if (state == null || state.character == null || state.character.id != selectedCharacterId)
            {
                return;
            }

            state.character.equipment = state.equipment;
            CharacterState = state;
            SelectedCharacter = state.character;
            PublishStateChanged();
        }

        /// <summary>
        /// Any call ends the restore wait. Null clears both slots. A completed snapshot moves to
        /// LastCompletedExpedition, so HasActiveExpedition becomes false. A running snapshot clears
        /// the last completed one.
        /// </summary>
        public void ApplyExpeditionSnapshot(ExpeditionSnapshot snapshot)
        {
            IsExpeditionRestorePending = false;
            if (snapshot == null)
            {
                ActiveExpedition = null;
                LastCompletedExpedition = null;
                PublishStateChanged();
                return;
            }
            if (snapshot.IsCompleted)
            {
                ActiveExpedition = null;
                LastCompletedExpedition = snapshot;
            }
            else
            {
                ActiveExpedition = snapshot;
                LastCompletedExpedition = null;
            }
            PublishStateChanged();
        }

        /// <summary>
        /// Leaves LastCompletedExpedition unchanged.
        /// </summary>
        public void ClearActiveExpedition()
        {
            ActiveExpedition = null;
            IsExpeditionRestorePending = false;
            PublishStateChanged();
        }

        public void AcknowledgeCompletedExpedition()
        {
            if (LastCompletedExpedition == null) return;
            LastCompletedExpedition = null;
            PublishStateChanged();
        }

        /// <summary>
        /// Rebuilds the loot without matching ids and also drops null entries. For example, [3,
        /// null, 5] with itemId 3 becomes [5]. The snapshot is changed in place, and the event
        /// fires even when nothing was removed.
        /// </summary>
        public void RemoveCompletedLootItem(int itemId)
        {
            if (LastCompletedExpedition == null || LastCompletedExpedition.result?.loot == null) return;
            System.Collections.Generic.List<InventoryItemData> remaining = new System.Collections.Generic.List<InventoryItemData>();
            for (int i = 0; i < LastCompletedExpedition.result.loot.Length; i++)
            {
                InventoryItemData item = LastCompletedExpedition.result.loot[i];
                if (item != null && item.id != itemId) remaining.Add(item);
            }
            LastCompletedExpedition.result.loot = remaining.ToArray();
            PublishStateChanged();
        }

        private void PublishStateChanged()
        {
            // The revision is raised before handlers run, so they see the new value.
            stateRevision += 1;
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Both setters publish only on a real change.
        /// </summary>
        public void SetDungeonRestorePending(bool pending) { if (IsDungeonRestorePending == pending) return; IsDungeonRestorePending = pending; PublishStateChanged(); }
        public void SetDungeonCommandPending(bool pending) { if (IsDungeonCommandPending == pending) return; IsDungeonCommandPending = pending; PublishStateChanged(); }
        /// <summary>
        /// For active id 4 at revision 10: a revision-9 snapshot for id 4 returns false and leaves
        /// a restore wait set. Revision 10 returns false unless a restore was pending, in which
        /// case it is applied to publish and end the wait. Revision 11 or another id is applied. A
        /// normalized null clears the dungeon.
        /// </summary>
        public bool ApplyDungeonSnapshot(DungeonSnapshot snapshot)
        {
            snapshot = DungeonSnapshot.Normalize(snapshot);
            if (snapshot != null && ActiveDungeon != null && snapshot.id == ActiveDungeon.id && snapshot.revision < ActiveDungeon.revision) return false;
            bool unchanged = snapshot != null && ActiveDungeon != null && snapshot.id == ActiveDungeon.id && snapshot.revision == ActiveDungeon.revision;
            bool wasPending = IsDungeonRestorePending;
            IsDungeonRestorePending = false;
            if (unchanged && !wasPending) return false;
            ActiveDungeon = snapshot;
            PublishStateChanged();
            return true;
        }
    }

    /// <summary>
    /// Bridge that receives website session replies and opens the sign-in page.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WebsiteSessionBridge : MonoBehaviour
    {
        /// <summary>
        /// JsonUtility maps these field names straight to JSON keys.
        /// </summary>
        [Serializable] public sealed class Reply { public int request_id; public bool authenticated; public LoginResponse response; public string error; }
        private int generation;
        private Reply reply;

        /// <summary>
        /// Always returns false.
        /// </summary>
        internal static bool LeaveBrowserPlayer() => false;

        /// <summary>
        /// Completes at once with a null reply and yields nothing further.
        /// </summary>
        public System.Collections.IEnumerator Restore(string websiteOrigin, Action<Reply> completed)
        {
            completed?.Invoke(null); yield break;
        }

        /// <summary>
        /// Malformed JSON is ignored. A reply is kept only when its request_id equals the current
        /// generation.
        /// </summary>
        public void OnWebsiteSession(string json)
        {
            Reply result;
            try { result = JsonUtility.FromJson<Reply>(json); }
            catch (Exception) { return; }
            if (result != null && result.request_id == generation) reply = result;
        }

        /// <summary>
        /// Opens the URL with the platform's default handler.
        /// </summary>
        public static void OpenSignIn(string url) => Application.OpenURL(url);
        /// <summary>
        /// Raising generation makes replies tagged with the earlier value stop matching.
        /// </summary>
        private void OnDestroy() => generation += 1;
    }

    public enum GameRoute { Bootstrap, Login, Roster, Recruit, Town, Character, Adventure, Inventory, Equipment, Combat, Results, MainMenu, Options, Dungeons, Leaderboard, AbilityBook, Talents, Forge, Shop }
    public enum NativeAudioCategory { Music, Effects }
}
