/*
 * Builds the Co-op page inside the title screen and drives it every frame. Install flags each load
 * of the TitleScreen scene. Tick then finds the title object, resets the launch state, adds a
 * Co-op button after Play, and may start a UI probe. Open hides the title's buttons and opens a
 * panel whose content depends on the page (home, join, saved) and the session state (hosting,
 * joining, idle). Refresh rebuilds that content only when a summary key changes, but rewrites the
 * status line on every call. Invites are plain text that ReadInvite can parse back into address,
 * port and key. A detected join hands control to CoopLaunch.Go.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

using Object = UnityEngine.Object;
using Transform = UnityEngine.Transform;

namespace DressmakerCoop.Plugin
{
    /// <summary>
    /// The Co-op page, drawn in the game's own style: set inside the title screen,
    /// with a proper back arrow, and toast messages.
    /// </summary>
    static class CoopScreen
    {
        /// <summary>
        /// The open panel, or null when the page is closed. Tick skips all panel work while it is
        /// null.
        /// </summary>
        static CoopUi.Panel panel;
        /// <summary>
        /// Key of the content last built by Refresh. Setting it to null forces the next Refresh to
        /// rebuild, which every button that changes page or session does.
        /// </summary>
        static string shown;

        /// <summary>
        /// Label rewritten with Status on each Refresh. Close and every page builder that has no
        /// status line reset it.
        /// </summary>
        static TMPro.TMP_Text statusLine;

        static TMPro.TMP_InputField addressField;
        static TMPro.TMP_InputField keyField;
        static TMPro.TMP_InputField nameField;
        static float refreshAt;
        /// <summary>
        /// Set by the sceneLoaded hook and cleared only once a TitleScreen object is found. Title
        /// setup therefore retries each frame until the object exists.
        /// </summary>
        static bool titleSeen;
        /// <summary>
        /// Previous SteamGuest value, so only a change from false to true opens the panel.
        /// </summary>
        static bool wasSteamGuest;
        static bool probed;
        /// <summary>
        /// Set when a join is under way. Tick then launches the campaign on its own once the guest
        /// is connected and a campaign is known.
        /// </summary>
        static bool expectJoin;
        /// <summary>
        /// The title menu's button holder, hidden while the panel is open and shown again by Close.
        /// </summary>
        static GameObject titleButtons;

        internal static void Install()
        {
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                if (scene.name == "TitleScreen")
                {
                    titleSeen = true;
                }
            };
        }

        static TitleScreen Title()
        {
            return Object.FindObjectOfType<TitleScreen>();
        }

        internal static void Tick(CoopPlugin plugin)
        {
            // The launch retry loop runs before any early return, so it keeps going even off the
            // title screen.
            CoopLaunch.Tick(plugin);
            if (RuntimeCheck.Enabled)
            {
                return; // the coop test world has no title screen
            }

            if (titleSeen)
            {
                TitleScreen title = Title();
                if (title == null)
                {
                    return;
                }
                titleSeen = false;
                // Returning to the title ends any co-op campaign before the Co-op button is added
                // again.
                CoopLaunch.BackAtTitle(plugin);
                CoopUi.Capture(title.transform);
                AddButton(title.transform, plugin);
                if (UiProbe.Active && !probed)
                {
                    probed = true;
                    // With no flow set, the probe runs the full tour. Otherwise it runs the named
                    // flow.
                    string flow = Environment.GetEnvironmentVariable("DRESSMAKER_COOP_UI_FLOW");
                    plugin.RunWork(string.IsNullOrEmpty(flow) ? UiProbe.Tour(plugin) : UiProbe.Flow(plugin, flow));
                }
            }

            bool onTitle = Title() != null;
            if (plugin.SteamGuest && !wasSteamGuest)
            {
                expectJoin = true; // accepting a Steam invite brings you straight to the title screen
                if (onTitle && panel == null)
                {
                    Open(plugin);
                }
            }
            wasSteamGuest = plugin.SteamGuest;

            // Launches a pending join without a click. This needs the title screen, the joining
            // state, a live connection and a known campaign. expectJoin is cleared first so it
            // fires once.
            if (onTitle && expectJoin && State(plugin) == "joining" && plugin.Work.Connected && plugin.Campaign.Current != null)
            {
                expectJoin = false;
                Close();
                CoopLaunch.Go(plugin);
            }

            if (panel == null)
            {
                return;
            }
            // Leaving the title screen closes the panel and brings the title buttons back.
            if (!onTitle)
            {
                Close();
                return;
            }
            // Refresh is throttled to twice a second. Content is still rebuilt only when its key
            // has changed.
            if (Time.realtimeSinceStartup >= refreshAt)
            {
                refreshAt = Time.realtimeSinceStartup + 0.5f;
                Refresh(plugin);
            }
        }

        static void AddButton(Transform title, CoopPlugin plugin)
        {
            Transform buttons = title.Find("MenuHolder/Buttons");
            Transform play = buttons == null ? null : buttons.Find("Play");
            // Skipped when the title layout lacks Play, when the UI style has not been captured,
            // or when a Co-op button is already there.
            if (play == null || !CoopUi.Ready || buttons.Find("Button Co-op") != null)
            {
                return;
            }
            Button button = CoopUi.Button(buttons, "Co-op", delegate { Open(plugin); }, 360f, 71f);
            // Places the new button directly after Play in the menu order.
            button.transform.SetSiblingIndex(play.GetSiblingIndex() + 1);
        }

        internal static void CloseForProbe()
        {
            Close();
        }

        internal static void ExpectJoinForProbe()
        {
            expectJoin = true;
        }

        internal static void ShowJoinForProbe(CoopPlugin plugin)
        {
            page = "join";
            shown = null;
            Refresh(plugin);
        }

        internal static void Open(CoopPlugin plugin)
        {
            if (!CoopUi.Ready)
            {
                return;
            }
            // Closes any earlier panel first, so only one panel and one hidden button set exist at
            // a time.
            Close();
            page = "home";
            shown = null;
            TitleScreen title = Title();
            Transform buttons = title == null ? null : title.transform.Find("MenuHolder/Buttons");
            titleButtons = buttons == null ? null : buttons.gameObject;
            if (titleButtons != null)
            {
                titleButtons.SetActive(false);
            }
            panel = CoopUi.OpenPanel("Co-op", delegate { Back(plugin); });
            Refresh(plugin);
        }

        static void Close()
        {
            if (panel != null)
            {
                panel.Close();
            }
            panel = null;
            statusLine = null;
            if (titleButtons != null)
            {
                titleButtons.SetActive(true);
            }
        }

        static void Back(CoopPlugin plugin)
        {
            // Back from a sub-page returns to home. Back from home closes the panel.
            if (page == "join" || page == "saved")
            {
                page = "home";
                shown = null;
                Refresh(plugin);
                return;
            }
            Close();
        }

        static string State(CoopPlugin plugin)
        {
            // Hosting is checked first, so a state that looks like both host and guest shows the
            // host page.
            if (plugin.SteamHosting || (plugin.SessionRunning && plugin.Mode == "Host"))
            {
                return "hosting";
            }
            if (plugin.SteamGuest || (plugin.SessionRunning && plugin.Mode == "Join"))
            {
                return "joining";
            }
            return "idle";
        }

        static void Refresh(CoopPlugin plugin)
        {
            string state = State(plugin);
            CampaignSession session = plugin.Campaign;
            // Example key: hosting/home/-/True/False/1 means hosting, on home, no campaign,
            // connected, not in a Steam lobby, one player. A change in any part rebuilds the page.
            string key = state + "/" + page + "/" + (session.Current == null ? "-" : session.Current.Id) + "/" +
                plugin.Work.Connected + "/" + plugin.Steam.InLobby + "/" + session.PlayerCount;
            if (key != shown)
            {
                shown = key;
                panel.Clear();
                // The page choice wins over the session state, so the join and saved pages show in
                // any state.
                if (page == "join")
                {
                    JoinForm(plugin);
                }
                else if (page == "saved")
                {
                    Saved(plugin);
                }
                else if (state == "hosting")
                {
                    Hosting(plugin);
                }
                else if (state == "joining")
                {
                    Joining(plugin);
                }
                else
                {
                    Home(plugin);
                }
            }
            if (statusLine != null)
            {
                statusLine.text = Status(plugin, state);
            }
        }

        static string Status(CoopPlugin plugin, string state)
        {
            CampaignSession session = plugin.Campaign;
            // A session error takes precedence over a Steam error.
            string error = session.Error ?? plugin.Steam.Error;
            if (state == "hosting")
            {
                if (!plugin.Work.Connected)
                {
                    return "Opening your shared shop...";
                }
                // Two or more players means the friend has arrived, even while Steam lobby steps
                // are still pending.
                if (session.PlayerCount >= 2)
                {
                    return "Your friend " + (plugin.Steam.PartnerName ?? "") + " is connected.";
                }
                if (!plugin.SteamHosting)
                {
                    return "Waiting for your friend to connect.";
                }
                if (!plugin.Steam.InLobby)
                {
                    return "Opening your Steam lobby...";
                }
                return "Waiting for your friend to join.";
            }
            if (state == "joining")
            {
                if (!plugin.Work.Connected)
                {
                    // While not connected, a pending error replaces the progress text.
                    return error ?? (plugin.SteamGuest
                        ? "Joining " + (plugin.Steam.PartnerName ?? "your friend") + " through Steam..."
                        : "Connecting to " + plugin.DirectAddress + "...");
                }
                return "Connected. Waiting for your friend to open their shared shop.";
            }
            return error ?? "";
        }

        static void Home(CoopPlugin plugin)
        {
            Transform body = panel.Content;
            CoopUi.Label(body, "Play Dressmaker together. Host a shared shop for a friend, or join theirs. You both need this mod.", 30f, false, 680f);
            bool steam = SteamLink.Ready;
            Button steamButton = CoopUi.Button(body, "Host with Steam", delegate
            {
                plugin.StartSteamHost();
                shown = null;
            }, 460f, 71f);
            // The Steam host button is still built but disabled when Steam is not ready, so the
            // layout stays the same.
            steamButton.interactable = steam;
            CoopUi.Button(body, "Host on LAN or VPN", delegate
            {
                string previous = plugin.DirectKey;
                plugin.ConnectDirect(true, null,
                    string.IsNullOrEmpty(previous) || previous.Length < 16
                        ? SessionSettings.Generate() : previous, null, 0);
                shown = null;
            }, 460f, 71f);
            CoopUi.Button(body, "Join on LAN or VPN", delegate
            {
                page = "join";
                shown = null;
            }, 460f, 71f);
            CoopUi.Label(body, steam
                ? "To join through Steam, accept your friend's invite, or right-click them in your Steam friends list and choose Join Game."
                : "Start Dressmaker from Steam to host or join through Steam.", 24f, false, 680f);
            CoopUi.Button(body, "Open log folder", plugin.OpenLogFolder, 300f, 56f);
            statusLine = CoopUi.Label(body, "", 24f, false, 680f);
        }

        static void Hosting(CoopPlugin plugin)
        {
            Transform body = panel.Content;
            CampaignSession campaign = plugin.Campaign;
            statusLine = CoopUi.Label(body, "", 30f, false, 680f);
            if (plugin.SteamHosting)
            {
                Button invite = CoopUi.Button(body, "Invite a Steam friend", delegate { plugin.Steam.Invite(); }, 460f, 71f);
                invite.interactable = plugin.Steam.InLobby;
            }
            else
            {
                CoopUi.Label(body, "Send your friend an invite. They choose Join on LAN or VPN, then Paste invite.", 26f, false, 680f);
                var addresses = (plugin.DirectBind ?? "").Trim() == "127.0.0.1"
                    ? new[] { new KeyValuePair<string, string>("127.0.0.1", "(this PC only)") }
                    : Addresses();
                if (addresses.Length == 0)
                {
                    CoopUi.Label(body, "No network address found; check that this PC is online.", 24f, false, 680f);
                }
                foreach (KeyValuePair<string, string> a in addresses)
                {
                    // Per-iteration copy that the Copy invite delegate captures.
                    string chosen = a.Key;
                    Transform line = CoopUi.Row(body, 16f);
                    CoopUi.Label(line, "<b>" + chosen + "</b>  " + a.Value, 24f, false, 400f);
                    CoopUi.Button(line, "Copy invite", delegate
                    {
                        GUIUtility.systemCopyBuffer = Invite(chosen, plugin.DirectPort, plugin.DirectKey);
                        CoopUi.Toast("Invite copied: send it to your friend");
                    }, 220f, 56f);
                }
                Transform keyLine = CoopUi.Row(body, 16f);
                CoopUi.Label(keyLine, "Key: " + plugin.DirectKey, 22f, false, 400f);
                CoopUi.Button(keyLine, "Copy key", delegate
                {
                    GUIUtility.systemCopyBuffer = plugin.DirectKey;
                    CoopUi.Toast("Key copied");
                }, 220f, 56f);
            }
            CampaignState current = campaign.Current;
            // Shows the campaign's gold and completed commissions. It pluralises unless exactly
            // one is completed.
            CoopUi.Label(body, current == null ? "A new shared shop starts when you open it." :
                "Your shared shop: " + current.Gold + " coins, " + current.Completed + " commission" +
                (current.Completed == 1 ? "" : "s") + " completed.", 28f, true, 680f);
            Button open = CoopUi.Button(body, current == null ? "Open a new shared shop" : "Open the shared shop", delegate
            {
                Close();
                CoopLaunch.Go(plugin);
            }, 520f, 71f);
            // Opening is allowed only once connected.
            open.interactable = plugin.Work.Connected;
            Transform row = CoopUi.Row(body, 16f);
            if (current != null)
            {
                CoopUi.Button(row, "Start over", delegate
                {
                    CoopUi.Popup("Start a new shared shop? The current one is kept in Saved shops.",
                        CoopUi.Choice("Start over", delegate
                        {
                            // StartOver returns an error text, or null on success. Either way the
                            // page is rebuilt.
                            string error = campaign.Slots.StartOver();
                            if (error != null)
                            {
                                CoopUi.Toast(error);
                            }
                            shown = null;
                        }),
                        CoopUi.Choice("Cancel", null));
                }, 230f, 60f);
            }
            CoopUi.Button(row, "Saved shops", delegate
            {
                // The slot list is refreshed before showing the Saved page, which reads
                // slots.Files.
                campaign.Slots.Refresh();
                page = "saved";
                shown = null;
            }, 230f, 60f);
            CoopUi.Button(row, "Stop hosting", delegate
            {
                plugin.StopSession();
                shown = null;
            }, 230f, 60f);
        }

        static void Saved(CoopPlugin plugin)
        {
            Transform body = panel.Content;
            CampaignSlots slots = plugin.Campaign.Slots;
            CoopUi.Label(body, "Saved shared shops", 30f, true, 680f);
            if (slots.Files.Length == 0)
            {
                CoopUi.Label(body, "No saved shops yet. Starting over keeps the current shop here.", 26f, false, 680f);
            }
            // At most the first six saved files are listed.
            foreach (string file in slots.Files.Take(6))
            {
                string chosen = file;
                CoopUi.Button(body, CampaignSlots.Describe(chosen), delegate
                {
                    string error = slots.Load(chosen);
                    if (error != null)
                    {
                        CoopUi.Toast(error);
                    }
                    else
                    {
                        CoopUi.Toast("Shared shop loaded");
                        // After a successful load, the next rebuild shows home. A failure keeps
                        // the Saved page.
                        page = "home";
                    }
                    shown = null;
                }, 620f, 60f);
            }
            // Loading needs a running server, so without one the page explains that hosting comes
            // first.
            if (plugin.Server == null)
            {
                CoopUi.Label(body, "Host first to load a saved shop.", 24f, false, 680f);
            }
        }

        static void Joining(CoopPlugin plugin)
        {
            Transform body = panel.Content;
            statusLine = CoopUi.Label(body, "", 30f, false, 680f);
            // The manual launch button appears only when connected and the campaign is known, the
            // same conditions as the automatic launch in Tick.
            if (plugin.Work.Connected && plugin.Campaign.Current != null)
            {
                CoopUi.Button(body, "Go to the shared shop", delegate
                {
                    Close();
                    CoopLaunch.Go(plugin);
                }, 460f, 71f);
            }
            CoopUi.Button(body, "Stop", delegate
            {
                // Clears expectJoin so a stopped join does not launch on its own later.
                expectJoin = false;
                plugin.StopSession();
                shown = null;
            }, 300f, 60f);
        }

        static void JoinForm(CoopPlugin plugin)
        {
            Transform body = panel.Content;
            CoopUi.Button(body, "Paste invite", delegate
            {
                string address;
                int port;
                string key;
                // Reads the clipboard as an invite. It fills both fields only if address, port and
                // key all parse.
                if (!ReadInvite(GUIUtility.systemCopyBuffer, out address, out port, out key))
                {
                    CoopUi.Toast("Copy your friend's invite first (Copy invite on their Co-op screen)");
                    return;
                }
                addressField.text = address + ":" + port;
                keyField.text = key;
                CoopUi.Toast("Invite pasted");
            }, 360f, 60f);
            CoopUi.Label(body, "Your friend's address", 26f, true, 680f);
            addressField = CoopUi.Field(body, "For example 192.168.1.20",
                plugin.Mode == "Join" ? plugin.DirectAddress + ":" + plugin.DirectPort : "", 560f);
            CoopUi.Label(body, "Their key", 26f, true, 680f);
            keyField = CoopUi.Field(body, "The key shown on your friend's Co-op screen", plugin.Mode == "Join" ? plugin.DirectKey : "", 560f);
            CoopUi.Label(body, "Your name", 26f, true, 680f);
            nameField = CoopUi.Field(body, "Dressmaker", plugin.PlayerName, 560f);
            CoopUi.Button(body, "Join", delegate
            {
                string address;
                int port;
                string key;
                // A whole invite pasted into either field is split into address and key first.
                if (ReadInvite(addressField.text, out address, out port, out key) ||
                    ReadInvite(keyField.text, out address, out port, out key))
                {
                    addressField.text = address + ":" + port;
                    keyField.text = key;
                }
                string host = addressField.text.Trim();
                port = 0;
                int colon = host.LastIndexOf(':');
                if (colon > 0 && int.TryParse(host.Substring(colon + 1), out port))
                {
                    host = host.Substring(0, colon);
                }
                else
                {
                    port = 0;
                }
                if (host.Length == 0)
                {
                    CoopUi.Toast("Enter your friend's address");
                    return;
                }
                // The length check matches ReadInvite and the host side, which both need keys of
                // at least 16 characters.
                if (keyField.text.Trim().Length < 16)
                {
                    CoopUi.Toast("The key is at least 16 characters; copy it from your friend's screen");
                    return;
                }
                plugin.ConnectDirect(false, host, keyField.text, nameField.text, port);
                // After connecting, home shows the joining state, and Tick launches the campaign
                // once it is ready.
                expectJoin = true;
                page = "home";
                shown = null;
            }, 360f, 71f);
            statusLine = CoopUi.Label(body, "", 24f, false, 680f);
        }

        /// <summary>
        /// The invite a host hands over: enough to type in by hand, with the address on it.
        /// </summary>
        internal static string Invite(string address, int port, string key)
        {
            return "Dressmaker Co-op invite: " + address + ":" + port + " key " + key;
        }

        /// <summary>
        /// Reads an invite (or anything containing "address:port key ...") out of text.
        /// </summary>
        internal static bool ReadInvite(string text, out string address, out int port, out string key)
        {
            address = key = null;
            port = 0;
            // Finds the first host:port key value run anywhere in the text. The host starts with a
            // letter or digit, then takes letters, digits, dots or hyphens. The port has 1 to 5
            // digits, and the key is 16 or more non-space characters. Null text is read as empty.
            Match match = Regex.Match(text ?? "", @"([A-Za-z0-9][A-Za-z0-9.\-]*):(\d{1,5})\s+key\s+(\S{16,})");
            // The regex lets ports up to 99999 through, so the range is checked here. For example,
            // 0 or 70000 returns false with every out value empty.
            if (!match.Success || !int.TryParse(match.Groups[2].Value, out port) || port < 1 || port > 65535)
            {
                return false;
            }
            address = match.Groups[1].Value;
            key = match.Groups[3].Value;
            return true;
        }
        /// <summary>
        /// Cached address list, built once and then reused for every Hosting page.
        /// </summary>
        static KeyValuePair<string, string>[] local;

        static KeyValuePair<string, string>[] Addresses()
        {
            if (local != null)
            {
                return local;
            }
            try
            {
                // Keeps IPv4 non-loopback addresses, drops those Reach rejects, and sorts
                // home-network addresses first, VPN next and others last.
                local = Dns.GetHostAddresses(Dns.GetHostName())
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                    .Select(a => new KeyValuePair<string, string>(a.ToString(), Reach(a.GetAddressBytes())))
                    .Where(a => a.Value != null)
                    .OrderBy(a => a.Value.Contains("home") ? 0 : a.Value.Contains("VPN") ? 1 : 2)
                    .ToArray();
            }
            catch (Exception)
            {
                // Any lookup failure caches an empty list, and the Hosting page then says no
                // address was found.
                local = new KeyValuePair<string, string>[0];
            }
            return local;
        }

        static string Reach(byte[] b)
        {
            // Link-local 169.254.x.x addresses are rejected, so they never appear in the list.
            if (b[0] == 169 && b[1] == 254)
            {
                return null;
            }
            // First octet 100 with a second octet from 64 to 127 is the shared address range,
            // labelled as VPN.
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
            {
                return "(VPN such as Tailscale)";
            }
            if (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168))
            {
                return "(same home network)";
            }
            return "(internet; needs port forwarding)";
        }


        /// <summary>
        /// Current page: home, join or saved. Back and successful actions return it to home.
        /// </summary>
        static string page = "home";
    }
}
