/*
 * Shows a dress received as a payload string on the game's photo-studio mannequin. Enter reads the
 * photo scene from the GameManager by reflection, remembers a scene to return to, and switches to
 * photo mode. Apply is a coroutine that uses that stored photo scene: it restores the state,
 * builds a dress from the prefab, runs the dress's own loader, and then either raises AppliedDress
 * or clears everything and raises Failed. Tick and Exit end the viewing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Framework;

namespace DressmakerCoop.Plugin
{
    internal sealed class PartnerPreview
    {
        private static readonly FieldInfo PhotoField = typeof(GameManager).GetField("photoScene", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo DressField = typeof(PhotoScene).GetField("_displayDress", BindingFlags.Instance | BindingFlags.NonPublic);

        private GameManager.Scene returnScene;
        private Dress model;
        private PhotoScene photo;
        public bool Viewing { get; private set; }
        public bool Loading { get; private set; }
        public string Applied { get; private set; }
        public Dress Model { get { return model; } }
        public event Action<string> AppliedDress;
        public event Action<string> Failed;

        public void Enter()
        {
            if (!GameManager.HasInstance)
                throw new InvalidOperationException("Enter the shop first");
            var gm = GameManager.Instance;
            photo = (PhotoScene)PhotoField.GetValue(gm);
            if (photo == null)
                throw new InvalidOperationException("Photo studio unavailable");
            // Returning to photo mode would leave the player where they already are, so Lobby is
            // used instead.
            returnScene = gm.CurrentScene == GameManager.Scene.PhotoMode
                ? GameManager.Scene.Lobby
                : gm.CurrentScene;

            photo.SetActiveDressMode(false);
            gm.SetScene(GameManager.Scene.PhotoMode, false);
            // If the switch did not take effect, Enter throws before Viewing is set, so the
            // preview stays inactive.
            if (gm.CurrentScene != GameManager.Scene.PhotoMode)
                throw new InvalidOperationException("Finish the current interaction before viewing a partner dress");
            Viewing = true;
        }

        public IEnumerator Apply(string payload)
        {
            Loading = true;
            Exception error = null;
            IEnumerator loading = null;
            try
            {
                var state = DressCodec.Restore(payload);
                photo.ClearDisplayDress();
                model = UnityEngine.Object.Instantiate(GameManager.Instance.dressPrefab);
                // The new dress is written into the scene's private display field so the photo
                // scene treats it as its displayed dress.
                DressField.SetValue(photo, model);
                model.Initialize(state, false, photo.mannequin);
                // A payload whose seam count differs from the installed pattern joins is rejected
                // before any asynchronous loading starts.
                if (model.panelJoins.Count != state.joinStates.Count)
                    throw new InvalidDataException("Seam count differs from installed patterns");
                loading = model.LoadDresStateAsync();
            }
            catch (Exception ex) { error = ex; }

            // The inner enumerator is stepped by hand because C# does not allow yield return
            // inside a try that has a catch. Wrapping each MoveNext turns a load exception into
            // error instead of ending the coroutine.
            while (error == null && loading != null)
            {
                bool next;
                object current = null;
                try
                {
                    next = loading.MoveNext();
                    if (next) current = loading.Current;
                }
                catch (Exception ex) { error = ex; break; }
                if (!next) break;
                yield return current;
            }
            // Runs whether the loop finished normally or broke on an error.
            if (loading is IDisposable) ((IDisposable)loading).Dispose();

            if (error == null)
            {
                try
                {
                    // Besides matching piece and accessory counts, the captured state must be
                    // equivalent to the received payload before it is accepted as Applied.
                    if (model.PanelPieces.Count != model.state.panelStates.Count
                        || model.AccessoryItems.Count != model.state.accessoryStates.Count)
                        throw new InvalidDataException("Incomplete dress reconstruction");
                    var observed = DressCodec.Capture(model.state);
                    if (!DressWire.Equivalent(observed, payload))
                        throw new InvalidDataException("Reconstructed dress differs from received state");
                    Applied = payload;
                    var apply = AppliedDress;
                    if (apply != null) apply(payload);
                }
                catch (Exception ex) { error = ex; }
            }
            if (error != null)
            {
                // Any failure removes the partial dress and resets Applied, and Failed receives
                // the full exception text.
                if (photo != null) photo.ClearDisplayDress();
                model = null; Applied = null;
                var failure = Failed;
                if (failure != null) failure(error.ToString());
            }
            Loading = false;
        }

        public void Tick()
        {
            // Called repeatedly. Leaving photo mode by any other route ends viewing without
            // navigating.
            if (!Viewing) return;
            if (!GameManager.HasInstance || GameManager.Instance.CurrentScene != GameManager.Scene.PhotoMode)
                Exit(false);
        }

        public void Exit(bool navigate)
        {
            // Teardown is skipped while Apply is loading, so the model is not cleared under the
            // running loader.
            if (Loading) return;
            if (photo != null && Viewing) photo.ClearDisplayDress();
            model = null; Applied = null; Viewing = false;
            if (navigate && GameManager.HasInstance)
                GameManager.Instance.SetScene(returnScene, false);
        }
    }
}
