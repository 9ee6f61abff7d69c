/*
 * Holds the co-op session form: Load seeds it from saved values, and Draw is called once per GUI
 * pass to show the fields for the chosen mode and return true only when the player presses the
 * save button and the input passes Validate. Port and a raw port string are kept apart, so typing
 * stays editable while Port changes only on a successful save. Steam and Disabled modes show no
 * fields and always validate. The list of local addresses is looked up once and then cached.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using UnityEngine;

namespace DressmakerCoop.Plugin {
	internal sealed class SessionSettings {
		public bool Open;
		public string Mode;
		public string Address;
		public string Bind;
		public string Key;
		public string Name;
		public int Port;
		/// <summary>
		/// portText is the raw text of the port field, error is the message shown under the fields,
		/// and local caches the LocalAddresses result.
		/// </summary>
		string portText, error, local;
		bool showKey;
		/// <summary>
		/// Leaves out i, l, o, 0 and 1, giving 31 symbols.
		/// </summary>
		const string KeyAlphabet = "abcdefghjkmnpqrstuvwxyz23456789";

		public void Load(string mode, string address, string bind, int port, string key, string name) {
			Mode = mode;
			Address = address;
			Bind = bind;
			Port = port;
			// Resets the editable text to match Port, so a half-typed value from an earlier
			// session is dropped.
			portText = port.ToString();
			Key = key;
			Name = name;
			error = null;
			showKey = false;
		}

		public bool Draw(bool canApply) {
			GUILayout.Label("Mode");
			GUILayout.BeginHorizontal();
			foreach (var choice in new[] { "Steam", "Host", "Join", "Disabled" })
				if (GUILayout.Toggle(Mode == choice, choice, GUI.skin.button)) Mode = choice;
			GUILayout.EndHorizontal();

			if (Mode == "Steam")
				GUILayout.Label("Recommended. Host and invite a Steam friend, or accept their invite: no addresses, ports or keys. Host and Join are direct connections for LAN or VPN play.",
					new GUIStyle(GUI.skin.label) { wordWrap = true });
			if (Mode == "Join") {
				GUILayout.Label("Host address (the host's LAN/VPN IP or host name)");
				Address = GUILayout.TextField(Address ?? "", 255);
			}
			if (Mode == "Host") {
				GUILayout.Label("Listen on (0.0.0.0 = LAN/VPN players, 127.0.0.1 = this PC only)");
				Bind = GUILayout.TextField(Bind ?? "", 255);
				GUILayout.Label("Give your partner one of: " + LocalAddresses(), new GUIStyle(GUI.skin.label) { wordWrap = true });
			}
			if (Mode == "Host" || Mode == "Join") {
				GUILayout.Label("Port" + (Mode == "Host" ? " (allow it through Windows Firewall)" : ""));
				portText = GUILayout.TextField(portText ?? "", 5);
				GUILayout.Label("Session key (the same on both PCs, 16+ characters)");
				Key = showKey
					? GUILayout.TextField(Key ?? "", 128)
					: GUILayout.PasswordField(Key ?? "", '*', 128);
				GUILayout.BeginHorizontal();
				showKey = GUILayout.Toggle(showKey, "Show", GUI.skin.button);
				if (GUILayout.Button("Generate")) { Key = Generate(); showKey = true; }
				if (GUILayout.Button("Copy")) GUIUtility.systemCopyBuffer = Key ?? "";
				if (GUILayout.Button("Paste")) Key = (GUIUtility.systemCopyBuffer ?? "").Trim();
				GUILayout.EndHorizontal();
				GUILayout.Label("Your player name");
				Name = GUILayout.TextField(Name ?? "", 32);
			}

			if (error != null) GUILayout.Label(error, new GUIStyle(GUI.skin.label) { wordWrap = true });
			bool enabled = GUI.enabled;
			// The button is greyed out when canApply is false, and the caller's GUI.enabled is
			// restored right after.
			GUI.enabled = enabled && canApply;
			bool apply = GUILayout.Button(Mode == "Disabled" ? "Save and turn co-op off" : Mode == "Steam" ? "Save" : "Save and connect");
			GUI.enabled = enabled;
			if (!canApply) GUILayout.Label("Return to your personal shop before changing session settings.");
			// Validate runs only on the frame the button is clicked, so an error message changes
			// only then.
			return apply && Validate();
		}

		bool Validate() {
			error = null;
			if (Mode == "Host" || Mode == "Join") {
				int port;
				// For example, "70000" or "abc" fails here and Port keeps its earlier value.
				if (!int.TryParse(portText, out port) || port < 1 || port > 65535) { error = "Enter a port from 1 to 65535."; }
				else if ((Key ?? "").Length < 16) { error = "The session key needs at least 16 characters. Use Generate, then send it to your partner."; }
				else if (string.IsNullOrWhiteSpace(Name) || Name.Length > 32) { error = "Enter a player name of 1-32 characters."; }
				else if (Mode == "Join" && string.IsNullOrWhiteSpace(Address)) { error = "Enter the host's address."; }
				else if (Mode == "Host") { try { CoopPlugin.ParseBind(Bind); } catch (Exception e) { error = "Cannot listen on that address: " + e.Message; } }
				// port is copied only when every check passed.
				if (error == null) Port = port;
			}
			return error == null;
		}

		// Twenty-four symbols drawn from a cryptographic random source, never System.Random.
		internal static string Generate() {
			var bytes = new byte[24];
			using (var random = new RNGCryptoServiceProvider()) random.GetBytes(bytes);
			// Each byte picks a symbol by remainder; byte 40 gives 40 % 31 = 9, which is 'k'.
			return new string(bytes.Select(b => KeyAlphabet[b % KeyAlphabet.Length]).ToArray());
		}

		string LocalAddresses() {
			// The cached text is returned even when it holds the failure message, so DNS is
			// queried at most once per instance.
			if (local != null) return local;
			try {
				// Keeps IPv4 addresses that are not loopback.
				var own = Dns.GetHostAddresses(Dns.GetHostName())
					.Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
					.Select(a => a.ToString()).ToArray();
				local = own.Length == 0 ? "no network address found" : string.Join(", ", own);
			} catch (Exception) { local = "unknown (check ipconfig)"; }
			return local;
		}
	}
}
