// The host's part: sets up a small city as loading a save does (clock, two venues with staff
// hours, the player and its HUD, NPC agents with ghosts and characters, the simulators, dialogue,
// a train, the Settings screens with their rows), runs frames, and stands in for a save load.
using Nivalis.AddressableStatics;
using Nivalis.Dialogue;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.UI.Concrete;
using Nivalis.UI.InGameMenu;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Nivalis
{
    public static class City
    {
        public const int EatState = unchecked((int)0xA4FB3284);
        /// <summary>The game's save: its binding packet and the clock when it was written.</summary>
        public static readonly PlayerInputManagerSave Save = new() { BindingJsonString = "{\"bindings\":[]}" };
        public static int SavedClock = 10 * 3600;
        public static GameObject Settings;

        public static void Frame() => Engine.Frame();

        /// <summary>The live components of a type on active objects.</summary>
        public static List<T> Live<T>() where T : Component =>
            Resources.FindObjectsOfTypeAll<T>().Where(c => c.gameObject.activeInHierarchy).ToList();

        /// <summary>What a screen part shows, in order: texts, fields as name: [text], buttons as [label] or [label (disabled)].</summary>
        public static IEnumerable<string> Labels(Transform node)
        {
            if (!node.gameObject.activeInHierarchy) yield break;
            if (node.GetComponent<Button>() is { } button)
            {
                yield return $"[{button.GetComponentInChildren<TMP_Text>()?.text}{(button.interactable ? "" : " (disabled)")}]";
                yield break;
            }
            if (node.GetComponent<TMP_InputField>() is { } field)
            {
                yield return $"{field.name}: [{field.textComponent.text}]";
                yield break;
            }
            if (node.GetComponent<TMP_Text>() is { } text && text.text != "") yield return text.text.Replace("\n", " / ");
            for (int i = 0; i < node.childCount; i++) foreach (var label in Labels(node.GetChild(i))) yield return label;
        }

        /// <summary>The Wait window's labels while it is open, else null.</summary>
        public static string WaitWindow() =>
            Live<UIPanel>().FirstOrDefault(p => p.name == "Cyvevia.Wait" && p.IsVisible) is { } window ? string.Join(" | ", Labels(window.transform)) : null;

        /// <summary>The rows of the open Settings screen.</summary>
        public static List<string> SettingsRows() =>
            !Settings.GetComponent<CanvasBehaviourManager>().GetCanvasIsEnabled() ? new() :
            Live<RectTransform>().Where(r => r.parent?.name == "Content").OrderBy(r => r.GetSiblingIndex()).Select(r => string.Join(" | ", Labels(r))).ToList();

        /// <summary>Clicks a visible button by its label, as a pointer does.</summary>
        public static void Click(string label)
        {
            var button = Live<Button>().FirstOrDefault(b => b.GetComponentInChildren<TMP_Text>()?.text == label) ?? throw new ArgumentException($"no button '{label}' on screen");
            button.Click();
            Frame();
        }

        /// <summary>Types into a visible field whose name contains the given one, then Enter.</summary>
        public static void Type(string name, string text)
        {
            var field = Live<TMP_InputField>().FirstOrDefault(f => f.gameObject.name.Contains(name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException($"no field '{name}' on screen");
            field.Type(text);
            Frame();
        }

        public static void Create()
        {
            NavMesh.floors.Clear();
            NavMesh.floors.Add(new NavMesh.Floor(-10, 10, -3, 3, 0, 0));
            NavMesh.floors.Add(new NavMesh.Floor(-10, 10, 3, 8, 0, 3));
            var managers = new GameObject("Managers");
            managers.AddComponent<ManagersBootstrap>();
            managers.AddComponent<GameSceneManager>();
            managers.AddComponent<TimeOfDayManager>().seconds = SavedClock;
            managers.AddComponent<GhostManager>();
            managers.AddComponent<CharacterManager>();
            managers.AddComponent<InGameMenuUi>();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            var input = managers.AddComponent<PlayerInputManager>();
            SettingsScreens(input);
            input.InitializeInternal(Save);

            var venues = managers.AddComponent<VenueManager>();
            AddVenue(venues, "Noodle Bar", new Vector3(6, 0.4f, 0), 8, 2, 1250, 900);
            AddVenue(venues, "Corner Cafe", new Vector3(-6, 0.4f, 2), 7, 20, 850, 700);
            venues.OnVenueInWorkingHoursChanged.Value.Raised += (venue, change) => GameLog.Add($"{venue.Name} {(change.Current ? "opens" : "closes")}");
            venues._lastTickTime = TimeOfDayManager.CurrentTime;
            venues.RuntimeVenueDataIsInitialized = true;

            var players = managers.AddComponent<PlayerManager>();
            var body = Body("Player", new Vector3(0, 0, -1), typeof(PlayerCharacter));
            body.AddComponent<PlayerController>();
            players.LocalPlayer = new PlayerManager.Player { Character = body.GetComponent<PlayerCharacter>(), StartingCash = 50000 };
            foreach (var venue in venues._venueGhosts) players.LocalPlayer.OwnedVenues.Add(venue.Venue);
            Hud();

            (string Name, float X, float Z, float Hunger)[] people = { ("Ada", -3, -2, 19), ("Bo", 2, -2.5f, 12), ("Cy", -1, 2, 5), ("Dee", 4, -1, 0) };
            foreach (var person in people) AddAgent(person.Name, new Vector3(person.X, 0, person.Z), person.Hunger);
            GhostManager.Instance.FlushGhostOperationQueues();
            var simulator = managers.AddComponent<AgentGhostSimulator>();
            simulator.simulators = new GhostSimulator[] { new AgentViewSimulator(), new AgentStateUpdateSimulator() };
            simulator._lastRecordedTime = TimeOfDayManager.CurrentTime;
            simulator._isInitialized = true;

            var dialogue = managers.AddComponent<DialogueTreeProgressManager>();
            dialogue.contacts.Add(new SocialGameplaySystem.PhoneContact("Mara"));
            dialogue.contacts.Add(new SocialGameplaySystem.PhoneContact("Jun"));
            dialogue.InitializeInternal();

            var train = new GameObject("Tram").AddComponent<Train>();
            train.stops = new[] { "Harbor", "Market" }.Select(n => new GameObject(n).transform).ToArray();
            train.WaitTimer = 5;
            var station = new GameObject("Market Station").AddComponent<TrainStationSchedule>();
            (station.train, station.stationIndex) = (train, 1);
            input.EnableInput();
        }

        /// <summary>A save load: the loading flag is seen for a frame, the scene is replaced, the city is built again.</summary>
        public static void LoadSave()
        {
            SavedClock = TimeOfDayManager.TotalGameSeconds;
            ManagersBootstrap.Instance.IsLoadingSaveFile = true;
            Frame();
            Engine.UnloadScene();
            Create();
        }

        public static void OpenSettings(string screen)
        {
            for (int i = 0; i < Settings.transform.childCount; i++) Settings.transform.GetChild(i).gameObject.SetActive(Settings.transform.GetChild(i).name == screen);
            Settings.GetComponent<CanvasBehaviourManager>().SetCanvasEnabled(true);
        }

        public static void CloseSettings()
        {
            Settings.GetComponent<CanvasBehaviourManager>().SetCanvasEnabled(false);
            for (int i = 0; i < Settings.transform.childCount; i++) Settings.transform.GetChild(i).gameObject.SetActive(false);
        }

        static void AddVenue(VenueManager manager, string name, Vector3 service, int open, int close, int price, int staffPay)
        {
            var venue = new Venue { Name = name, ServicePoint = service, MealPrice = price };
            var ghost = new VenueGhost { Venue = venue, OpenHour = open, CloseHour = close, StaffPay = staffPay };
            venue.RuntimeData.IsOpen.Value = manager._currentlyInWorkingHours[venue] = ghost.IsInStaffHours;
            manager._venueGhosts.Add(ghost);
        }

        static GameObject Body(string name, Vector3 position, System.Type kind)
        {
            var body = new GameObject(name);
            body.transform.position = position;
            body.AddComponent(kind);
            body.AddComponent<CharacterMovement>();
            body.AddComponent<NavMeshAgent>();
            body.AddComponent<CharacterInteraction>();
            body.AddComponent<CapsuleCollider>().center = new Vector3(0, 0.9f, 0);
            body.GetComponent<CapsuleCollider>().radius = 0.3f;
            body.GetComponent<CapsuleCollider>().height = 1.8f;
            var animator = body.AddComponent<Animator>();
            animator.states[1] = new AnimationClip { name = "Idle", isLooping = true };
            animator.states[2] = new AnimationClip { name = "Walk", isLooping = true };
            animator.states[EatState] = new AnimationClip { name = "IN1_X0128.Eat Barstool Sticks_Loop_f_fix", length = 2f };
            animator.Rebind();
            return body;
        }

        static void AddAgent(string name, Vector3 home, float hunger)
        {
            var body = Body("NPC " + name, home, typeof(Character));
            var agent = body.AddComponent<Agent>();
            agent.Character = body.GetComponent<Character>();
            agent.States = new[] { 1, 2, EatState };
            var ghost = new AgentGhost { Id = Agent.instances.Count, Name = name, Home = home, GhostPosition = home, Hunger = hunger, LoadedView = agent };
            agent.BaseGhost = ghost;
            GhostManager.Instance.Register(ghost);
        }

        static RectTransform Rect(Transform parent, string name)
        {
            var rect = new GameObject(name).AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            return rect;
        }

        static TextMeshProUGUI Text(Transform parent, string name, string text = "")
        {
            var label = Rect(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        static void Hud()
        {
            var hud = Rect(null, "HUD");
            hud.gameObject.AddComponent<Canvas>();
            var strip = Rect(hud, "WorldStateDisplay");
            var display = strip.gameObject.AddComponent<WorldStateDisplayUI>();
            Rect(strip, "NavigationGraphic").gameObject.AddComponent<Image>();
            display.timeTMP = Text(Rect(strip, "TimeDisplay"), "Time");
            var money = Rect(strip, "MoneyWrapper");
            display.moneyDisplay = money.gameObject.AddComponent<MoneyDisplay>();
            display.moneyDisplay.valueText = Text(money, "Money");
            display.dayTMP = Text(strip, "Date");
            Rect(strip, "TimerIcon").gameObject.AddComponent<Image>();
        }

        /// <summary>Settings > Gameplay holds slider rows; Settings > Controls holds one rebind row per gameplay action.</summary>
        static void SettingsScreens(PlayerInputManager input)
        {
            var root = Rect(null, "Settings");
            root.sizeDelta = new Vector2(1920, 1080);
            root.gameObject.SetActive(false);
            root.gameObject.AddComponent<Canvas>();
            root.gameObject.AddComponent<CanvasBehaviourManager>();
            Settings = root.gameObject;

            var gameplay = Rect(root, "Gameplay");
            var gameplayScreen = gameplay.gameObject.AddComponent<GameplaySettingsUI>();
            var list = Rect(gameplay, "Content");
            var rows = new List<SettingUI>();
            foreach (var (name, max) in new[] { ("CAMERA SENSITIVITY", 10f), ("FIELD OF VIEW", 110f) })
            {
                var row = Rect(list, name);
                row.sizeDelta = new Vector2(900, 60);
                Text(row, "Label", name).rectTransform.sizeDelta = new Vector2(300, 60);
                var slider = Rect(row, "Slider").gameObject.AddComponent<Slider>();
                (slider.minValue, slider.maxValue, slider.value) = (0, max, max / 2);
                var setting = row.gameObject.AddComponent<SliderSettingUI>();
                (setting.slider, setting.valueText) = (slider, Text(row, "Value"));
                rows.Add(setting);
            }
            gameplayScreen._elements = rows.ToArray();

            var controls = Rect(root, "Controls");
            var controlsScreen = controls.gameObject.AddComponent<ControlsSettingsUI>();
            list = Rect(controls, "Content");
            foreach (var action in input.GameplayControls.actions)
            {
                var row = Rect(list, action.name);
                row.sizeDelta = new Vector2(900, 60);
                var rebind = row.gameObject.AddComponent<InputRebindUI>();
                rebind.actionText = Text(row, "Label");
                rebind.actionText.rectTransform.sizeDelta = new Vector2(300, 60);
                (rebind.keyboardText, rebind.gamepadText) = (Text(row, "Keyboard"), Text(row, "Controller"));
                rebind.action.actionReference = UnityEngine.InputSystem.InputActionReference.Create(action);
                controlsScreen.controls.Add(rebind);
            }
            CanvasBehaviourManager.RegisterRuntimeChildren(root.gameObject, out _);
            CloseSettings();
            root.gameObject.SetActive(true);
        }
    }
}
