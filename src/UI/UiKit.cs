/*
 * Builds WPF elements in code and hands them back already wired, so callers only place the
 * returned element and supply callbacks. Colours are attached with SetResourceReference rather
 * than assigned, so each element follows theme brushes such as "AccentBrush" or "CardBgBrush" when
 * the resources change. Hover and focus effects work by swapping which resource key a property
 * points at. Controls with state (the switch, the dropdown and the text fields) keep it in local
 * variables captured by their event handlers, and they report changes only through the callback
 * given at creation. Nothing is shared between calls, so every call returns independent elements.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ScreenTranslator.UI
{
    /// <summary>
    /// Stateless factory: each method creates fresh elements, and its closures belong to the
    /// element it returns, so one element cannot be reused in two visual trees.
    /// </summary>
    public static class UiKit
    {
        /// <summary>
        /// Creates a standard flat card/panel with subtle border.
        /// </summary>
        public static Border CreateCard(UIElement child, Thickness? padding = null, Thickness? margin = null)
        {
            // A null padding or margin falls back to 16 on all sides and a 12-pixel bottom gap
            // that separates stacked cards; passing an explicit Thickness(0) gives no spacing at
            // all.
            var card = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Padding = padding ?? new Thickness(16, 16, 16, 16),
                Margin = margin ?? new Thickness(0, 0, 0, 12),
                SnapsToDevicePixels = true,
                Child = child
            };
            // Resource references rather than fixed brushes, so the card repaints when the theme
            // dictionary swaps these keys.
            card.SetResourceReference(Border.BackgroundProperty, "CardBgBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");
            return card;
        }

        /// <summary>
        /// Creates a clean section header (no colored borders, just typography).
        /// </summary>
        public static StackPanel CreateSectionHeader(string title, string? subtitle = null)
        {
            // The 16-pixel bottom margin separates the header from the content that follows it in
            // the same parent.
            var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
            var titleBlock = new TextBlock
            {
                Text = title,
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
            };
            titleBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            stack.Children.Add(titleBlock);

            // A null, empty or whitespace-only subtitle adds no second TextBlock, so the header is
            // then just the title.
            if (!string.IsNullOrWhiteSpace(subtitle))
            {
                var subBlock = new TextBlock
                {
                    Text = subtitle,
                    FontSize = 12.5,
                    Margin = new Thickness(0, 4, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                };
                subBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                stack.Children.Add(subBlock);
            }
            return stack;
        }

        /// <summary>
        /// Creates a semantic setting grid row: label on the left, control on the right.
        /// </summary>
        public static Grid CreateSettingRow(string title, string description, UIElement control, bool showBottomDivider = false)
        {
            // Two columns: the star column holds the wrapping text and takes the width left over,
            // while the Auto column sizes to the control's desired width. A wide control therefore
            // squeezes the label instead of being clipped.
            var row = new Grid
            {
                Margin = new Thickness(0, 6, 0, 6)
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var textStack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0)
            };
            var titleBox = new TextBlock
            {
                Text = title,
                FontSize = 13.5,
                FontWeight = FontWeights.Medium,
                TextWrapping = TextWrapping.Wrap
            };
            titleBox.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            textStack.Children.Add(titleBox);

            // The description line is skipped when it is blank, leaving only the title in the left
            // column.
            if (!string.IsNullOrWhiteSpace(description))
            {
                var descBox = new TextBlock
                {
                    Text = description,
                    FontSize = 11.5,
                    Margin = new Thickness(0, 2, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                };
                descBox.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                textStack.Children.Add(descBox);
            }

            Grid.SetColumn(textStack, 0);
            row.Children.Add(textStack);

            // A null control is allowed and yields a text-only row.
            if (control != null)
            {
                // Only FrameworkElement has VerticalAlignment, so other UIElements keep their own
                // alignment. Note that this changes the caller's element.
                if (control is FrameworkElement fe)
                {
                    fe.VerticalAlignment = VerticalAlignment.Center;
                }
                Grid.SetColumn(control, 1);
                row.Children.Add(control);
            }

            return row;
        }

        /// <summary>
        /// Creates a flat primary button filled with the accent brush.
        /// </summary>
        public static Border CreatePrimaryButton(string label, string? iconGeometry, Action onClick)
        {
            // The whole Border acts as the button; there is no Button control, so clicks come from
            // raw mouse events below.
            var border = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 8, 14, 8),
                Cursor = Cursors.Hand,
                SnapsToDevicePixels = true
            };
            // The fill is themed, but the icon and label use fixed white brushes, so they stay
            // white in every theme.
            border.SetResourceReference(Border.BackgroundProperty, "AccentBrush");

            var stack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The icon is added only when a non-empty geometry string is given; otherwise the
            // button holds just the label.
            if (!string.IsNullOrEmpty(iconGeometry))
            {
                var iconPath = VectorIcons.CreateColoredIcon(iconGeometry!, 15, Brushes.White, 1.75);
                iconPath.Margin = new Thickness(0, 0, 8, 0);
                stack.Children.Add(iconPath);
            }

            var text = new TextBlock
            {
                Text = label,
                Foreground = Brushes.White,
                FontSize = 13,
                FontWeight = FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center
            };
            stack.Children.Add(text);

            border.Child = stack;

            // Hover points the background at a different resource key instead of copying a brush,
            // so the hovered colour also follows theme changes.
            border.MouseEnter += (s, e) => border.SetResourceReference(Border.BackgroundProperty, "AccentHoverBrush");
            border.MouseLeave += (s, e) => border.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            // The action runs on button press, not release. Marking the event handled stops it
            // from bubbling to ancestors, and a null onClick is ignored.
            border.MouseLeftButtonDown += (s, e) => { e.Handled = true; onClick?.Invoke(); };
            // The release is swallowed as well, so ancestors see neither half of the click.
            border.MouseLeftButtonUp += (s, e) => { e.Handled = true; };
            return border;
        }

        /// <summary>
        /// Creates a clean secondary button (bordered, subtle background).
        /// </summary>
        public static Border CreateSecondaryButton(string label, string? iconGeometry, Action onClick, TextBlock? labelBlock = null)
        {
            // Same click model as the primary button, but with a subtle border and an input-style
            // background.
            var border = new Border
            {
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 7, 12, 7),
                Cursor = Cursors.Hand,
                SnapsToDevicePixels = true
            };
            border.SetResourceReference(Border.BackgroundProperty, "InputBgBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");

            var stack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            if (!string.IsNullOrEmpty(iconGeometry))
            {
                var iconPath = VectorIcons.CreateIcon(iconGeometry!, 14, "TextPrimaryBrush", 1.75);
                iconPath.Margin = new Thickness(0, 0, 7, 0);
                stack.Children.Add(iconPath);
            }

            // When the caller passes labelBlock, that TextBlock is configured and becomes the
            // button's label, so the caller can change its Text later. It must not already have a
            // parent, or WPF throws when it is added to the stack.
            var textBlock = labelBlock ?? new TextBlock();
            textBlock.Text = label;
            textBlock.FontSize = 12.5;
            textBlock.FontWeight = FontWeights.Medium;
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            textBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            stack.Children.Add(textBlock);

            border.Child = stack;

            // On hover the background moves to "CardHoverBrush", and it returns to "InputBgBrush"
            // when the pointer leaves.
            border.MouseEnter += (s, e) => border.SetResourceReference(Border.BackgroundProperty, "CardHoverBrush");
            border.MouseLeave += (s, e) => border.SetResourceReference(Border.BackgroundProperty, "InputBgBrush");
            border.MouseLeftButtonDown += (s, e) => { e.Handled = true; onClick?.Invoke(); };
            border.MouseLeftButtonUp += (s, e) => { e.Handled = true; };
            return border;
        }

        /// <summary>
        /// Creates a ghost icon button (flat background, changes color on hover, no border).
        /// </summary>
        public static Border CreateIconButton(string iconGeometry, string tooltip, Action onClick, double size = 30)
        {
            // The transparent background, instead of null, makes the whole square respond to
            // hit-testing, not just the icon strokes.
            var border = new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(6),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                ToolTip = tooltip,
                SnapsToDevicePixels = true
            };

            // The icon's stroke starts on the secondary text brush, and the hover handlers
            // re-point it so it brightens.
            var icon = VectorIcons.CreateIcon(iconGeometry, 15, "TextSecondaryBrush", strokeThickness: 1.75);
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            border.Child = icon;

            // On hover, both the background and the icon stroke move to brighter theme keys.
            border.MouseEnter += (s, e) =>
            {
                border.SetResourceReference(Border.BackgroundProperty, "CardHoverBrush");
                icon.SetResourceReference(Path.StrokeProperty, "TextPrimaryBrush");
            };
            border.MouseLeave += (s, e) =>
            {
                // Leaving sets a local transparent brush instead of a resource key, which also
                // replaces the hover reference.
                border.Background = Brushes.Transparent;
                icon.SetResourceReference(Path.StrokeProperty, "TextSecondaryBrush");
            };
            border.MouseLeftButtonDown += (s, e) => { e.Handled = true; onClick?.Invoke(); };
            border.MouseLeftButtonUp += (s, e) => { e.Handled = true; };
            return border;
        }

        /// <summary>
        /// Creates a toggle switch whose thumb slides with a short ease-out animation.
        /// Uses the accent brush for the active state.
        /// </summary>
        public static FrameworkElement CreateToggleSwitch(bool initialValue, Action<bool> onChanged)
        {
            // The current on/off value lives only in this captured local variable. Callers learn
            // about changes through onChanged, and no setter is returned.
            bool state = initialValue;
            // The track is 40×22 with a 1-pixel border, so its content area is 38×20, which
            // matches the canvas below.
            var track = new Border
            {
                Width = 40,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                SnapsToDevicePixels = true
            };

            // A Canvas is used so the thumb can be placed by its absolute Left and Top and Left
            // can be animated.
            var thumbTrack = new Canvas
            {
                Width = 38,
                Height = 20
            };

            // A 14-pixel thumb on Top 3 leaves 3 pixels above and below inside the 20-pixel
            // canvas.
            var thumb = new Ellipse
            {
                Width = 14,
                Height = 14,
                Fill = Brushes.White
            };
            // The vertical position is fixed; only Canvas.Left changes between states.
            Canvas.SetTop(thumb, 3);
            thumbTrack.Children.Add(thumb);
            track.Child = thumbTrack;

            // Repaints the track for the given value and moves the thumb to the matching end. It
            // is used once without animation for the initial state and afterwards with animation
            // on each click.
            void Apply(bool val, bool animate)
            {
                if (val)
                {
                    track.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
                    track.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
                }
                else
                {
                    track.SetResourceReference(Border.BackgroundProperty, "InputBgBrush");
                    track.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");
                }

                // Off puts the thumb at Left 3. On puts it at Left 21, because 21 + 14 = 35 leaves
                // the same 3-pixel gap before the canvas edge at 38.
                double target = val ? 21 : 3;

                if (animate)
                {
                    // Only the end value is given, so the 140 ms ease-out starts from wherever the
                    // thumb currently is. A second click during an animation reverses smoothly,
                    // and the finished animation keeps holding the end value.
                    var anim = new System.Windows.Media.Animation.DoubleAnimation(target, TimeSpan.FromMilliseconds(140))
                    {
                        EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                    };
                    thumb.BeginAnimation(Canvas.LeftProperty, anim);
                }
                else
                {
                    // An active animation overrides the local value, so it must be cleared first
                    // or SetLeft would have no visible effect.
                    thumb.BeginAnimation(Canvas.LeftProperty, null);
                    Canvas.SetLeft(thumb, target);
                }
            }

            // The first placement is not animated, so the switch appears already in its initial
            // position.
            Apply(state, false);

            // Each press flips the state, animates, and then reports the new value. The visual
            // update therefore always comes before the callback.
            track.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                state = !state;
                Apply(state, true);
                onChanged?.Invoke(state);
            };

            track.MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
            };

            return track;
        }

        /// <summary>
        /// Creates a custom dropdown select control that shows its options in a Popup.
        /// </summary>
        public static FrameworkElement CreateSelectDropdown(
            IReadOnlyList<(string Value, string Label)> options,
            string initialValue,
            Action<string> onSelected,
            double minWidth = 200)
        {
            // The selected value is captured in this local and changed only by a click on an item.
            // Values outside the options are kept here as given.
            string currentValue = initialValue;

            var buttonBorder = new Border
            {
                MinWidth = minWidth,
                Height = 34,
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 0, 10, 0),
                Cursor = Cursors.Hand,
                SnapsToDevicePixels = true
            };
            buttonBorder.SetResourceReference(Border.BackgroundProperty, "InputBgBrush");
            buttonBorder.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");

            var buttonGrid = new Grid();
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var selectedText = new TextBlock
            {
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            selectedText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            Grid.SetColumn(selectedText, 0);
            buttonGrid.Children.Add(selectedText);

            // A V-shaped stroke through three points, drawn in the secondary brush on the button's
            // right.
            var chevron = VectorIcons.CreateIcon("M 6 9 L 12 15 L 18 9", 13, "TextSecondaryBrush", strokeThickness: 1.75);
            chevron.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(chevron, 1);
            buttonGrid.Children.Add(chevron);

            buttonBorder.Child = buttonGrid;

            // Shows the label of the first option whose Value matches case-insensitively. With
            // options ("en","English") and ("ja","Japanese"), a value of "EN" shows "English".
            void UpdateSelectedText()
            {
                foreach (var opt in options)
                {
                    if (string.Equals(opt.Value, currentValue, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedText.Text = opt.Label;
                        return;
                    }
                }
                // No match falls back to the first option's label without changing currentValue.
                // In the same example, "fr" displays "English" but stays "fr". With no options at
                // all, the raw value is shown.
                selectedText.Text = options.Count > 0 ? options[0].Label : currentValue;
            }

            UpdateSelectedText();

            // With StaysOpen false, the popup closes on a click outside it. AllowsTransparency is
            // needed for the rounded corners to render without a square backdrop.
            var popup = new Popup
            {
                PlacementTarget = buttonBorder,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                VerticalOffset = 4
            };

            // The popup's minimum width starts at minWidth and is widened to the button's real
            // width each time it opens.
            var popupBorder = new Border
            {
                MinWidth = minWidth,
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4),
                SnapsToDevicePixels = true
            };
            popupBorder.SetResourceReference(Border.BackgroundProperty, "CardBgBrush");
            popupBorder.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");

            var popupStack = new StackPanel();
            foreach (var opt in options)
            {
                var itemBorder = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(10, 7, 10, 7),
                    Cursor = Cursors.Hand,
                    Background = Brushes.Transparent
                };
                var itemText = new TextBlock
                {
                    Text = opt.Label,
                    FontSize = 12.5
                };
                itemText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                itemBorder.Child = itemText;

                itemBorder.MouseEnter += (s, e) => itemBorder.SetResourceReference(Border.BackgroundProperty, "CardHoverBrush");
                itemBorder.MouseLeave += (s, e) => itemBorder.Background = Brushes.Transparent;

                // Selecting updates the displayed label and closes the popup before calling
                // onSelected. The callback fires even when the same value is picked again.
                itemBorder.MouseLeftButtonDown += (s, e) =>
                {
                    e.Handled = true;
                    currentValue = opt.Value;
                    UpdateSelectedText();
                    popup.IsOpen = false;
                    onSelected?.Invoke(currentValue);
                };

                itemBorder.MouseLeftButtonUp += (s, e) => { e.Handled = true; };
                popupStack.Children.Add(itemBorder);
            }

            popupBorder.Child = popupStack;
            popup.Child = popupBorder;

            buttonBorder.MouseEnter += (s, e) => buttonBorder.SetResourceReference(Border.BorderBrushProperty, "BorderFocusBrush");
            buttonBorder.MouseLeave += (s, e) => buttonBorder.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");
            // The button toggles the popup; the press is marked handled so ancestors do not react.
            buttonBorder.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                // ActualWidth is read at click time because the button may have grown beyond
                // minWidth after layout.
                popupBorder.MinWidth = buttonBorder.ActualWidth;
                popup.IsOpen = !popup.IsOpen;
            };

            buttonBorder.MouseLeftButtonUp += (s, e) => { e.Handled = true; };
            // While the popup is open the button takes no clicks, so the click that closes the
            // popup from outside does not open it again.
            popup.Opened += (s, e) => buttonBorder.IsHitTestVisible = false;
            popup.Closed += (s, e) => buttonBorder.IsHitTestVisible = true;

            return buttonBorder;
        }

        /// <summary>
        /// Creates a standard clean input text field.
        /// </summary>
        public static Border CreateTextInput(string? initialValue, Action<string?> onTextChanged, double width = 240, bool isSecret = false)
        {
            // The fixed 34-pixel height matches the dropdown so they line up in setting rows; the
            // inner box is transparent and borderless, so this Border draws the frame.
            var border = new Border
            {
                Width = width,
                Height = 34,
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 0, 10, 0),
                SnapsToDevicePixels = true
            };
            border.SetResourceReference(Border.BackgroundProperty, "InputBgBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");

            // isSecret selects a PasswordBox, which masks input; otherwise a plain TextBox is
            // used. Both report text through the same callback type.
            if (isSecret)
            {
                // The initial value is set before any handler is attached, so onTextChanged is not
                // called for it; null becomes an empty string.
                var pb = new PasswordBox
                {
                    Password = initialValue ?? string.Empty,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    FontSize = 13,
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                pb.SetResourceReference(PasswordBox.ForegroundProperty, "TextPrimaryBrush");
                pb.SetResourceReference(PasswordBox.CaretBrushProperty, "AccentBrush");

                // Focus on the inner box moves the outer border to "BorderFocusBrush", and losing
                // focus restores "BorderSubtleBrush".
                pb.GotFocus += (s, e) => border.SetResourceReference(Border.BorderBrushProperty, "BorderFocusBrush");
                pb.LostFocus += (s, e) => border.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");
                // Password is not bindable, so the value is read on every PasswordChanged and
                // passed to the callback.
                pb.PasswordChanged += (s, e) => onTextChanged?.Invoke(pb.Password);

                border.Child = pb;
            }
            else
            {
                var tb = new TextBox
                {
                    Text = initialValue ?? string.Empty,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    FontSize = 13,
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                tb.SetResourceReference(TextBox.ForegroundProperty, "TextPrimaryBrush");
                tb.SetResourceReference(TextBox.CaretBrushProperty, "AccentBrush");

                tb.GotFocus += (s, e) => border.SetResourceReference(Border.BorderBrushProperty, "BorderFocusBrush");
                tb.LostFocus += (s, e) => border.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");
                // The callback runs on every edit with the whole current text, not once when
                // editing finishes.
                tb.TextChanged += (s, e) => onTextChanged?.Invoke(tb.Text);

                border.Child = tb;
            }

            return border;
        }
    }
}
