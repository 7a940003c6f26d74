/*
 * Drives the menu the way a player would. The secondary button toggles the menu, and Click aims
 * the hand and pulls the trigger. Each test checks the state that results through the canvases,
 * images and labels that the scene holds, and through the log and the preferences file. Closing
 * the menu or reopening it needs a wait of about twenty frames between presses.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR;
using Xunit;

namespace UltimateTelekinesis.Tests
{
    public class MenuTests
    {
        /// <summary>
        /// Compared with Color.Equals, so an image counts as highlighted only with exactly these
        /// components.
        /// </summary>
        private static readonly Color Highlight = new Color(0.2f, 0.48f, 0.62f, 1f);

        /// <summary>
        /// Null while the menu is closed; SingleOrDefault throws if two canvases exist, so every
        /// call also asserts at most one menu.
        /// </summary>
        private static Canvas Menu() => UnityEngine.Object.FindObjectsOfType<Canvas>().SingleOrDefault();

        [Fact]
        public void MenuButtonOpensTheMenuBeforeTheCameraAndClosesItAfterTheDebounce()
        {
            using Host host = new Host();
            host.Press(CommonUsages.secondaryButton);
            // The opened menu hangs from the main camera at local z 0.85.
            Assert.Equal(Camera.main.transform, Menu().transform.parent);
            Assert.Equal(0.85f, Menu().transform.localPosition.z);

            // A second press two frames after opening is ignored; after twenty more frames the
            // same press closes the menu.
            host.Press(CommonUsages.secondaryButton);
            Assert.NotNull(Menu());
            host.Frames(20);
            host.Press(CommonUsages.secondaryButton);
            Assert.Null(Menu());

            host.Frames(20);
            host.Press(CommonUsages.secondaryButton);
            // The CLOSE MENU control closes the menu as the button does.
            host.Click("CLOSE MENU");
            Assert.Null(Menu());
        }

        [Fact]
        public void PointerHighlightsTheControlUnderItAndOnlyANewTriggerPressActivatesIt()
        {
            using Host host = new Host();
            host.Press(CommonUsages.secondaryButton);
            host.AimAt(Host.Label("STATUS").transform.position);
            Image cursor = UnityEngine.Object.FindObjectsOfType<Image>().Single(i => i.name == "NebulaMenuCursor");
            // Aiming at STATUS moves the cursor to x 350 and highlights exactly one image.
            Assert.Equal(350f, ((RectTransform)cursor.transform).anchoredPosition.x, 2);
            Assert.Single(UnityEngine.Object.FindObjectsOfType<Image>(), i => i.color.Equals(Highlight));

            host.AimAt(Host.Label("TELEKINESIS CORE").transform.position);
            // The TELEKINESIS CORE label is not a control, so aiming there clears the highlight.
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Image>(), i => i.color.Equals(Highlight));

            // The trigger is already down while the aim moves onto STATUS, so no new press occurs.
            // The TELEKINESIS CORE label stays, which shows that STATUS did not activate.
            host.Hand.SetFeatureValue(CommonUsages.triggerButton, true);
            host.AimAt(Host.Label("STATUS").transform.position);
            host.Frames();
            Assert.NotNull(Host.Label("TELEKINESIS CORE"));
        }

        [Fact]
        public void SettingsAreSavedAndARestartStartsWithThem()
        {
            using Host host = new Host();
            host.Press(CommonUsages.secondaryButton);
            host.Click("CONTROLS");
            host.Click("GRAVITY WHILE HOLDING: OFF");
            Assert.NotNull(Host.Label("GRAVITY WHILE HOLDING: ON"));
            // The toggle relabels itself at once and writes the file, so Restart can read it back.
            Assert.Contains("GravityWhileHolding = True", host.Preferences);

            host.Restart();
            Rigidbody crate = Host.Body();
            host.AimAt(crate.transform.position);
            host.Press(CommonUsages.triggerButton);
            Assert.Contains("Grabbed: Crate", host.Log);
            // After the restart the grabbed crate keeps gravity, so the saved setting took effect.
            Assert.True(crate.useGravity);
        }

        [Fact]
        public void PowerOffStopsGrabbing()
        {
            using Host host = new Host();
            Rigidbody crate = Host.Body();
            host.Press(CommonUsages.secondaryButton);
            // Power off is saved; the wait lets the menu close before the trigger press that is
            // checked.
            host.Click("POWER: ONLINE");
            Assert.Contains("Enabled = False", host.Preferences);
            host.Frames(20);
            host.Press(CommonUsages.secondaryButton);

            host.Press(CommonUsages.triggerButton);
            Assert.DoesNotContain("Grabbed", host.Log);
            Assert.True(crate.useGravity);
        }

        [Fact]
        public void AdjustersStayWithinTheirBounds()
        {
            using Host host = new Host("MaxRange = 20\nSettingsVersion = 1\n");
            host.Press(CommonUsages.secondaryButton);
            host.Click("PHYSICS");
            // Pressing "+" at 20 leaves the value at 20; "-" then lowers it by 1 and saves 19.
            host.Click("+", "GRAB RANGE (M)   20.0");
            Assert.NotNull(Host.Label("GRAB RANGE (M)   20.0"));

            host.Click("-", "GRAB RANGE (M)   20.0");
            Assert.NotNull(Host.Label("GRAB RANGE (M)   19.0"));
            Assert.Contains("MaxRange = 19", host.Preferences);
        }

        [Fact]
        public void StatusShowsLiveDiagnosticsAndWritesTheStatusLine()
        {
            using Host host = new Host();
            host.Press(CommonUsages.secondaryButton);
            // Ten frames let the status text fill in from the live devices.
            host.Frames(10);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<Il2CppTMPro.TextMeshProUGUI>(),
                t => t.text.StartsWith("POWER: ONLINE\nGRAB HAND: RIGHT   TRACKING: CONNECTED\nHAND POSE: READY"));

            host.Click("STATUS");
            host.Click("WRITE STATUS TO LOADER LOG");
            Assert.Contains("Telekinesis enabled; hand RightHand; controller connected; hand pose available; trigger pressed", host.Log);
        }

        [Fact]
        public void WithoutACameraTheMenuIsUnavailable()
        {
            using Host host = new Host(camera: false);
            host.Press(CommonUsages.secondaryButton);
            // Without a main camera, the menu press only logs the reason and creates no canvas.
            Assert.Contains("Menu unavailable: gameplay camera not found.", host.Log);
            Assert.Null(Menu());
        }

        [Fact]
        public void ShutdownClosesTheMenu()
        {
            using Host host = new Host();
            host.Press(CommonUsages.secondaryButton);
            // Shutdown destroys the open menu.
            host.Mod.OnDeinitializeMelon();
            Assert.Null(Menu());
        }
    }
}
