/*
 * Keeps the twelve VR values in Custom in step with the panel's text boxes: RXPos to RZDeg map to
 * Custom[0..5] and LXPos to LZDeg to Custom[6..11]. The plan list offers four presets at indices
 * 0–3 and Custom at index 4. Typing into a focused box, or pressing one of the 24 nudge buttons,
 * first copies the selected preset into Custom, then writes the edited slot and switches the
 * selection to Custom. Nudges step *Pos boxes by 0.01 and *Deg boxes by 1, and save at once. Typed
 * edits stay in memory until the save button calls Save, which writes Custom and the selected
 * index to the exe's app settings and shows the plan again. TextChanged and every nudge handler
 * set the thread culture to en-US before parsing, so '.' is the decimal separator.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Application = System.Windows.Application;

namespace VelbeDor.Views.Controller
{
    public partial class ControllerWindow : Window
    {
        /// <summary>
        /// Stores the new index in SelectionIndex before the refresh, so both hold the same plan
        /// afterwards; a cleared selection (index -1) stores -1 and the refresh does nothing.
        /// </summary>
        private void Plan_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            SelectionIndex = PlanSelection.SelectedIndex;
            VRSetting_InitialData();
        }

        /// <summary>
        /// Clears keyboard focus when this handler runs on an element that is not a TextBox, so
        /// clicking outside the boxes takes focus from whichever box held it, and TextChanged then
        /// no longer treats that box's changes as typing.
        /// </summary>
        private void Input_LostFocus(object sender, MouseButtonEventArgs e) {
            if (!(sender is TextBox)) {
                Keyboard.ClearFocus();
            }
        }

        /// <summary>
        /// Keeps the box that just took keyboard focus in Current; a sender that is not a TextBox
        /// stores null.
        /// </summary>
        private void GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
            Current = sender as TextBox;
        }

        /// <summary>
        /// Fires for typed text and for text set by code. Only typing into a focused box changes
        /// Custom and selects it.
        /// </summary>
        private void TextChanged(object sender, TextChangedEventArgs e) {
            // The culture set here stays on the UI thread after this handler returns, so "1.5"
            // parses as one and a half and Math.Round's result is written back with '.' even where
            // the system culture uses ','.
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;

            var input = sender as TextBox;

            if (input == null)
                return;

            // Rounding is tried only when the text parses, so empty text never reaches the
            // last-character index below. Example: typing "1.234" parses to about 1.234 and the
            // box is rewritten as "1.23".
            if (float.TryParse(input.Text, out float value)) {
                // A trailing '.' is left alone so "1." can be typed without collapsing to "1".
                // Only positive values are rounded, so "-1.234" and "0" stay as typed.
                if (input.Text[input.Text.Length - 1] != '.' && value > 0f) {
                    // A trailing '0' is also left alone, so "1.0" or a nudge's "11.00" is kept
                    // instead of becoming "1" or "11". Text ending in another digit, such as a
                    // nudge's "0.16", goes through Math.Round, which gives back the same "0.16".
                    if (input.Text[input.Text.Length - 1] != '0') {
                        // Math.Round works on the value widened to double and keeps two decimals.
                        // Writing Text raises TextChanged again with the rounded string.
                        input.Text = Math.Round(value, 2).ToString();
                    }
                }
            }

            // Only a box with keyboard focus counts as typed input. Text written while the box
            // lacks focus, such as a plan refresh, skips this block and so never changes Custom or
            // the selection on its own.
            if (input.IsKeyboardFocused) {
                // From a preset, Custom starts as a copy of it, so the eleven untouched values
                // carry over into the custom plan. Each preset must have at least Custom.Count
                // entries.
                for (int i = 0; i < Custom.Count; i++) {
                    // Custom (index 4) and no selection (-1) match no case, so Custom keeps its
                    // own values and the edit lands on top of them.
                    switch (PlanSelection.SelectedIndex) {
                        case 0: Custom[i] = VivePlan[i]; break;
                        case 1: Custom[i] = TundraPlan[i]; break;
                        case 2: Custom[i] = QuestPlan[i]; break;
                        case 3: Custom[i] = UTKPlan[i]; break;
                    }
                }

                // The box's Name picks the slot. Text that does not parse, such as "" or "-"
                // mid-typing, keeps the slot's previous value. A name outside these twelve updates
                // no slot but still switches the selection to Custom below.
                switch (input.Name) {
                    case "RXPos":
                        Custom[0] = float.TryParse(RXPos.Text, out float rxPos) ? rxPos : Custom[0];
                        break;
                    case "RYPos":
                        Custom[1] = float.TryParse(RYPos.Text, out float ryPos) ? ryPos : Custom[1];
                        break;
                    case "RZPos":
                        Custom[2] = float.TryParse(RZPos.Text, out float rzPos) ? rzPos : Custom[2];
                        break;
                    case "RXDeg":
                        Custom[3] = float.TryParse(RXDeg.Text, out float rxDeg) ? rxDeg : Custom[3];
                        break;
                    case "RYDeg":
                        Custom[4] = float.TryParse(RYDeg.Text, out float ryDeg) ? ryDeg : Custom[4];
                        break;
                    case "RZDeg":
                        Custom[5] = float.TryParse(RZDeg.Text, out float rzDeg) ? rzDeg : Custom[5];
                        break;
                    case "LXPos":
                        Custom[6] = float.TryParse(LXPos.Text, out float lxPos) ? lxPos : Custom[6];
                        break;
                    case "LYPos":
                        Custom[7] = float.TryParse(LYPos.Text, out float lyPos) ? lyPos : Custom[7];
                        break;
                    case "LZPos":
                        Custom[8] = float.TryParse(LZPos.Text, out float lzPos) ? lzPos : Custom[8];
                        break;
                    case "LXDeg":
                        Custom[9] = float.TryParse(LXDeg.Text, out float lxDeg) ? lxDeg : Custom[9];
                        break;
                    case "LYDeg":
                        Custom[10] = float.TryParse(LYDeg.Text, out float lyDeg) ? lyDeg : Custom[10];
                        break;
                    case "LZDeg":
                        Custom[11] = float.TryParse(LZDeg.Text, out float lzDeg) ? lzDeg : Custom[11];
                        break;
                }
                // From here the edit belongs to plan 4 in memory only; it is written to the config
                // when SaveBtn or a nudge calls Save.
                PlanSelection.SelectedIndex = 4;
            }
        }

        /// <summary>
        /// Persists the current Custom values and selection, including typed edits that TextChanged
        /// kept only in memory.
        /// </summary>
        private void SaveBtn(object sender, RoutedEventArgs e) {
            Save();
        }

        /// <summary>
        /// Raises LXPos by 0.01 into Custom[6] and saves at once. When a preset is selected, the
        /// preset copy below runs before parsing, so Custom is overwritten even if the box text
        /// does not parse, though nothing is saved then.
        /// </summary>
        private void OnLXPos_Max(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            // Each nudge parses the box text, not Custom, so the two-decimal text from the last
            // step resets any float error. Example: "0.15" plus 0.01f is about 0.16, and "F2" with
            // the invariant culture writes "0.16".
            if (float.TryParse(LXPos.Text, out float value)) {
                value = value + 0.01f;
                LXPos.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                // The slot is written before the switch to Custom here. Save then stores it and
                // shows plan 4.
                Custom[6] = value;
                PlanSelection.SelectedIndex = 4;
                Save();
            }
        }

        /// <summary>
        /// Lowers LXPos by 0.01 into Custom[6]. There is no lower bound, so "0.00" becomes "-0.01",
        /// a value TextChanged will not round because it is not positive.
        /// </summary>
        private void OnLXPos_Min(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            if (float.TryParse(LXPos.Text, out float value)) {
                value = value - 0.01f;
                LXPos.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                Custom[6] = value;
                PlanSelection.SelectedIndex = 4;
                Save();
            }
        }

        /// <summary>
        /// Raises LYPos by 0.01 into Custom[7]. As in OnLXPos_Max, the slot is written before the
        /// switch to Custom.
        /// </summary>
        private void OnLYPos_Max(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            if (float.TryParse(LYPos.Text, out float value)) {
                value = value + 0.01f;
                LYPos.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                Custom[7] = value;
                PlanSelection.SelectedIndex = 4;
                Save();
            }
        }

        /// <summary>
        /// Lowers LYPos by 0.01 into Custom[7], saving right away.
        /// </summary>
        private void OnLYPos_Min(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            if (float.TryParse(LYPos.Text, out float value)) {
                value = value - 0.01f;
                LYPos.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                // Here the switch to Custom comes before Custom[7] is written, the reverse of
                // OnLYPos_Max; both orders store the same values once Save runs.
                PlanSelection.SelectedIndex = 4;
                Custom[7] = value;
                Save();
            }
        }

        /// <summary>
        /// Raises LZPos by 0.01 into Custom[8]. From here on, each nudge switches to Custom before
        /// writing its slot.
        /// </summary>
        private void OnLZPos_Max(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            if (float.TryParse(LZPos.Text, out float value)) {
                value = value + 0.01f;
                LZPos.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                PlanSelection.SelectedIndex = 4;
                Custom[8] = value;
                Save();
            }
        }

        /// <summary>
        /// Lowers LZPos by 0.01 into Custom[8], with no lower bound.
        /// </summary>
        private void OnLZPos_Min(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            if (float.TryParse(LZPos.Text, out float value)) {
                value = value - 0.01f;
                LZPos.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                PlanSelection.SelectedIndex = 4;
                Custom[8] = value;
                Save();
            }
        }

        /// <summary>
        /// Raises LXDeg by a whole 1 into Custom[9]. "F2" still writes two decimals, so "10.00"
        /// becomes "11.00", whose trailing '0' TextChanged leaves as is.
        /// </summary>
        private void OnLXDeg_Max(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            if (float.TryParse(LXDeg.Text, out float value)) {
                value = value + 1f;
                LXDeg.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                PlanSelection.SelectedIndex = 4;
                Custom[9] = value;
                Save();
            }
        }

        /// <summary>
        /// Lowers LXDeg by 1 into Custom[9]. No range is enforced, so "0.00" becomes "-1.00".
        /// </summary>
        private void OnLXDeg_Min(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            if (float.TryParse(LXDeg.Text, out float value)) {
                value = value - 1f;
                LXDeg.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                PlanSelection.SelectedIndex = 4;
                Custom[9] = value;
                Save();
            }
        }

        /// <summary>
        /// Raises LYDeg by 1 into Custom[10] and saves.
        /// </summary>
        private void OnLYDeg_Max(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            if (float.TryParse(LYDeg.Text, out float value)) {
                value = value + 1f;
                LYDeg.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                PlanSelection.SelectedIndex = 4;
                Custom[10] = value;
                Save();
            }
        }

        /// <summary>
        /// Lowers LYDeg by 1 into Custom[10] and saves.
        /// </summary>
        private void OnLYDeg_Min(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            if (float.TryParse(LYDeg.Text, out float value)) {
                value = value - 1f;
                LYDeg.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                PlanSelection.SelectedIndex = 4;
                Custom[10] = value;
                Save();
            }
        }

        /// <summary>
        /// Raises LZDeg by 1 into Custom[11], the last of the twelve slots.
        /// </summary>
        private void OnLZDeg_Max(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            if (float.TryParse(LZDeg.Text, out float value)) {
                value = value + 1f;
                LZDeg.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                PlanSelection.SelectedIndex = 4;
                Custom[11] = value;
                Save();
            }
        }

        /// <summary>
        /// Lowers LZDeg by 1 into Custom[11] and saves.
        /// </summary>
        private void OnLZDeg_Min(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            if (float.TryParse(LZDeg.Text, out float value)) {
                value = value - 1f;
                LZDeg.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                PlanSelection.SelectedIndex = 4;
                Custom[11] = value;
                Save();
            }
        }

        /// <summary>
        /// Raises RXPos by 0.01 into Custom[0], the first slot, using the same copy, parse, write
        /// and save steps as the other nudges.
        /// </summary>
        private void OnRXPos_Max(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            if (float.TryParse(RXPos.Text, out float value)) {
                value = value + 0.01f;
                RXPos.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                PlanSelection.SelectedIndex = 4;
                Custom[0] = value;
                Save();
            }
        }

        /// <summary>
        /// Lowers RXPos by 0.01 into Custom[0]; "0.00" becomes "-0.01".
        /// </summary>
        private void OnRXPos_Min(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            if (float.TryParse(RXPos.Text, out float value)) {
                value = value - 0.01f;
                RXPos.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                PlanSelection.SelectedIndex = 4;
                Custom[0] = value;
                Save();
            }
        }

        /// <summary>
        /// Raises RYPos by 0.01 into Custom[1] and saves.
        /// </summary>
        private void OnRYPos_Max(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            if (float.TryParse(RYPos.Text, out float value)) {
                value = value + 0.01f;
                RYPos.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                PlanSelection.SelectedIndex = 4;
                Custom[1] = value;
                Save();
            }
        }

        /// <summary>
        /// Lowers RYPos by 0.01 into Custom[1] and saves.
        /// </summary>
        private void OnRYPos_Min(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            if (float.TryParse(RYPos.Text, out float value)) {
                value = value - 0.01f;
                RYPos.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                PlanSelection.SelectedIndex = 4;
                Custom[1] = value;
                Save();
            }
        }

        /// <summary>
        /// Raises RZPos by 0.01 into Custom[2] and saves.
        /// </summary>
        private void OnRZPos_Max(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            if (float.TryParse(RZPos.Text, out float value)) {
                value = value + 0.01f;
                RZPos.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                PlanSelection.SelectedIndex = 4;
                Custom[2] = value;
                Save();
            }
        }

        /// <summary>
        /// Lowers RZPos by 0.01 into Custom[2] and saves.
        /// </summary>
        private void OnRZPos_Min(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            if (float.TryParse(RZPos.Text, out float value)) {
                value = value - 0.01f;
                RZPos.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                PlanSelection.SelectedIndex = 4;
                Custom[2] = value;
                Save();
            }
        }

        /// <summary>
        /// Raises RXDeg by 1 into Custom[3]; "5.00" becomes "6.00".
        /// </summary>
        private void OnRXDeg_Max(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            if (float.TryParse(RXDeg.Text, out float value)) {
                value = value + 1f;
                RXDeg.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                PlanSelection.SelectedIndex = 4;
                Custom[3] = value;
                Save();
            }
        }

        /// <summary>
        /// Lowers RXDeg by 1 into Custom[3] and saves.
        /// </summary>
        private void OnRXDeg_Min(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            if (float.TryParse(RXDeg.Text, out float value)) {
                value = value - 1f;
                RXDeg.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                PlanSelection.SelectedIndex = 4;
                Custom[3] = value;
                Save();
            }
        }

        /// <summary>
        /// Raises RYDeg by 1 into Custom[4] and saves.
        /// </summary>
        private void OnRYDeg_Max(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            if (float.TryParse(RYDeg.Text, out float value)) {
                value = value + 1f;
                RYDeg.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                PlanSelection.SelectedIndex = 4;
                Custom[4] = value;
                Save();
            }
        }

        /// <summary>
        /// Lowers RYDeg by 1 into Custom[4] and saves.
        /// </summary>
        private void OnRYDeg_Min(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            if (float.TryParse(RYDeg.Text, out float value)) {
                value = value - 1f;
                RYDeg.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                PlanSelection.SelectedIndex = 4;
                Custom[4] = value;
                Save();
            }
        }

        /// <summary>
        /// Raises RZDeg by 1 into Custom[5] and saves.
        /// </summary>
        private void OnRZDeg_Max(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            if (float.TryParse(RZDeg.Text, out float value)) {
                value = value + 1f;
                RZDeg.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                PlanSelection.SelectedIndex = 4;
                Custom[5] = value;
                Save();
            }
        }

        /// <summary>
        /// Right Z rotation down by 1 into Custom[5].
        /// </summary>
        private void OnRZDeg_Min(object sender, RoutedEventArgs e) {
            var customCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            for (int i = 0; i < Custom.Count; i++) {
                switch (PlanSelection.SelectedIndex) {
                    case 0: Custom[i] = VivePlan[i]; break;
                    case 1: Custom[i] = TundraPlan[i]; break;
                    case 2: Custom[i] = QuestPlan[i]; break;
                    case 3: Custom[i] = UTKPlan[i]; break;
                }
            }
            // If the box text does not parse, for example an empty box, the text and the stored
            // settings stay unchanged.
            if (float.TryParse(RZDeg.Text, out float value)) {
                value = value - 1f;
                RZDeg.Text = value.ToString("F2", CultureInfo.InvariantCulture);
                PlanSelection.SelectedIndex = 4;
                Custom[5] = value;
                Save();
            }
        }

        /// <summary>
        /// Shows the values of the plan selected in PlanSelection (4 is Custom). With no selection
        /// the boxes keep what they show.
        /// </summary>
        private void VRSetting_InitialData() {
            // These indices must follow the same order as the preset switches in TextChanged and
            // the nudges; otherwise an edit would seed Custom from a different preset than the one
            // shown.
            switch (PlanSelection.SelectedIndex) {
                case 0: SetCurrentProgramme(VivePlan); break;
                case 1: SetCurrentProgramme(TundraPlan); break;
                case 2: SetCurrentProgramme(QuestPlan); break;
                case 3: SetCurrentProgramme(UTKPlan); break;
                case 4: SetCurrentProgramme(Custom); break;
            }
        }

        /// <summary>
        /// Stores the 12 custom values (comma-separated, '.' decimals, the order VRSetting_Show
        /// reads), marks them present and stores the selected plan. Then shows the selected plan
        /// again, so a nudge that switched to Custom before writing its slot is shown as stored.
        /// </summary>
        private void Save() {
            // ConfigurationUserLevel.None opens the application's own exe config, not a per-user
            // file. Each key used below must already exist there, because the Settings indexer
            // yields null for a missing key and .Value would then throw.
            Configuration cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Marks that stored custom values exist, even when the selected plan is a preset.
            cfg.AppSettings.Settings["VRSpaceCustom"].Value = "True";
            // Invariant formatting keeps '.' for decimals, so ',' appears only as the separator;
            // for example, slots holding 11 and 0.5 give "11,0.5".
            cfg.AppSettings.Settings["VRSpaceCustomValueStr"].Value = string.Join(",", Custom.Select(v => v.ToString(CultureInfo.InvariantCulture)));
            // The index is stored as it stands: 4 after any nudge or typed edit, and -1 when
            // nothing is selected.
            cfg.AppSettings.Settings["VRSpaceSelectedIndex"].Value = PlanSelection.SelectedIndex.ToString();
            cfg.Save();
            VRSetting_InitialData();
        }
    }
}
