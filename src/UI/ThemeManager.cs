/*
 * Switches the application between dark and light palettes by writing frozen SolidColorBrush
 * objects under fixed keys into Application.Current.Resources. Elements that use these keys
 * through DynamicResource pick up each replacement. On the first application with resources
 * present, it also parses embedded XAML into a ResourceDictionary and merges it in, which restyles
 * every ScrollBar and Slider implicitly. Subscribers to ThemeChanged are told after the brushes
 * and styles are in place. GetBrush reads a brush back from code with a transparent fallback.
 */
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using ScreenTranslator.Models;

namespace ScreenTranslator.UI
{
    public static class ThemeManager
    {
        /// <summary>
        /// Guards the style merge so repeated theme switches do not stack duplicate merged
        /// dictionaries. It becomes true after the first attempt whether or not parsing succeeded.
        /// </summary>
        private static bool _templatesInstalled;

        /// <summary>
        /// Updated even when no Application exists, in which case no brushes change and no event
        /// fires.
        /// </summary>
        public static AppTheme CurrentTheme { get; private set; } = AppTheme.Dark;

        /// <summary>
        /// Raised only after the new brushes are stored, so handlers that read resources see the
        /// new palette.
        /// </summary>
        public static event Action<AppTheme> ThemeChanged;

        /// <summary>
        /// The thumb styles have keys and are placed before the ScrollBar and Slider styles,
        /// because StaticResource only resolves to entries defined earlier. Colours use
        /// DynamicResource so the bars follow later theme switches. The unkeyed ScrollBar and
        /// Slider styles apply to all such controls. The vertical track is reversed so its minimum
        /// is at the top, and a trigger swaps in an unreversed template for horizontal bars.
        /// </summary>
        private const string ModernStylesXaml = @"
<ResourceDictionary xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                    xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">

    <Style x:Key=""ScrollBarThumbStyle"" TargetType=""{x:Type Thumb}"">
        <Setter Property=""IsTabStop"" Value=""False""/>
        <Setter Property=""Focusable"" Value=""False""/>
        <Setter Property=""Template"">
            <Setter.Value>
                <ControlTemplate TargetType=""{x:Type Thumb}"">
                    <Border x:Name=""ThumbBorder""
                            Background=""{DynamicResource ScrollThumbBrush}""
                            CornerRadius=""3""
                            Margin=""2,1,2,1""/>
                    <ControlTemplate.Triggers>
                        <Trigger Property=""IsMouseOver"" Value=""True"">
                            <Setter TargetName=""ThumbBorder"" Property=""Background"" Value=""{DynamicResource ScrollThumbHoverBrush}""/>
                        </Trigger>
                    </ControlTemplate.Triggers>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
    </Style>

    <Style TargetType=""{x:Type ScrollBar}"">
        <Setter Property=""Stylus.IsFlicksEnabled"" Value=""False""/>
        <Setter Property=""Background"" Value=""Transparent""/>
        <Setter Property=""Width"" Value=""10""/>
        <Setter Property=""MinWidth"" Value=""10""/>
        <Setter Property=""Template"">
            <Setter.Value>
                <ControlTemplate TargetType=""{x:Type ScrollBar}"">
                    <Grid Background=""Transparent"">
                        <Track x:Name=""PART_Track"" IsDirectionReversed=""true"">
                            <Track.Thumb>
                                <Thumb Style=""{StaticResource ScrollBarThumbStyle}""/>
                            </Track.Thumb>
                        </Track>
                    </Grid>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
        <Style.Triggers>
            <Trigger Property=""Orientation"" Value=""Horizontal"">
                <Setter Property=""Width"" Value=""Auto""/>
                <Setter Property=""Height"" Value=""10""/>
                <Setter Property=""MinHeight"" Value=""10""/>
                <Setter Property=""Template"">
                    <Setter.Value>
                        <ControlTemplate TargetType=""{x:Type ScrollBar}"">
                            <Grid Background=""Transparent"">
                                <Track x:Name=""PART_Track"" IsDirectionReversed=""False"">
                                    <Track.Thumb>
                                        <Thumb Style=""{StaticResource ScrollBarThumbStyle}""/>
                                    </Track.Thumb>
                                </Track>
                            </Grid>
                        </ControlTemplate>
                    </Setter.Value>
                </Setter>
            </Trigger>
        </Style.Triggers>
    </Style>

    <Style x:Key=""SliderThumbStyle"" TargetType=""{x:Type Thumb}"">
        <Setter Property=""Width"" Value=""16""/>
        <Setter Property=""Height"" Value=""16""/>
        <Setter Property=""Template"">
            <Setter.Value>
                <ControlTemplate TargetType=""{x:Type Thumb}"">
                    <Border Width=""16"" Height=""16"" CornerRadius=""8""
                            Background=""{DynamicResource AccentBrush}""
                            BorderBrush=""#FFFFFF"" BorderThickness=""2""
                            Cursor=""Hand""/>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
    </Style>

    <Style TargetType=""{x:Type Slider}"">
        <Setter Property=""Stylus.IsPressAndHoldEnabled"" Value=""False""/>
        <Setter Property=""Background"" Value=""Transparent""/>
        <Setter Property=""Template"">
            <Setter.Value>
                <ControlTemplate TargetType=""{x:Type Slider}"">
                    <Grid VerticalAlignment=""Center"">
                        <Border Height=""4"" CornerRadius=""2""
                                Background=""{DynamicResource BorderSubtleBrush}""
                                VerticalAlignment=""Center""/>
                        <Track x:Name=""PART_Track"">
                            <Track.Thumb>
                                <Thumb Style=""{StaticResource SliderThumbStyle}""/>
                            </Track.Thumb>
                        </Track>
                    </Grid>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
    </Style>
</ResourceDictionary>";

        /// <summary>
        /// Both branches write the same set of keys, so switching back and forth always replaces
        /// every brush rather than leaving keys from the other palette behind.
        /// </summary>
        public static void ApplyTheme(AppTheme theme)
        {
            CurrentTheme = theme;
            var res = Application.Current?.Resources;
            // Without an application resource dictionary, nothing is changed or raised beyond
            // CurrentTheme.
            if (res == null) return;

            if (theme == AppTheme.Dark)
            {
                SetBrush(res, "WindowBgBrush", "#111318");
                SetBrush(res, "SidebarBgBrush", "#15181F");
                SetBrush(res, "CardBgBrush", "#1A1E27");
                SetBrush(res, "CardHoverBrush", "#222733");
                SetBrush(res, "InputBgBrush", "#13161C");
                SetBrush(res, "BorderSubtleBrush", "#272D3A");
                SetBrush(res, "BorderFocusBrush", "#3B82F6");
                
                SetBrush(res, "TextPrimaryBrush", "#F1F5F9");
                SetBrush(res, "TextSecondaryBrush", "#94A3B8");
                SetBrush(res, "TextMutedBrush", "#64748B");
                
                SetBrush(res, "AccentBrush", "#3B82F6");
                SetBrush(res, "AccentHoverBrush", "#2563EB");
                SetBrush(res, "AccentSubtleBrush", "#1E293B");
                SetBrush(res, "SuccessBrush", "#10B981");
                SetBrush(res, "WarningBrush", "#F59E0B");
                SetBrush(res, "DangerBrush", "#EF4444");
                
                SetBrush(res, "ScrollThumbBrush", "#333C4D");
                SetBrush(res, "ScrollThumbHoverBrush", "#4B5568");
            }
            else
            {
                SetBrush(res, "WindowBgBrush", "#F8FAFC");
                SetBrush(res, "SidebarBgBrush", "#F1F5F9");
                SetBrush(res, "CardBgBrush", "#FFFFFF");
                SetBrush(res, "CardHoverBrush", "#E2E8F0");
                SetBrush(res, "InputBgBrush", "#F8FAFC");
                SetBrush(res, "BorderSubtleBrush", "#CBD5E1");
                SetBrush(res, "BorderFocusBrush", "#2563EB");
                
                SetBrush(res, "TextPrimaryBrush", "#0F172A");
                SetBrush(res, "TextSecondaryBrush", "#475569");
                SetBrush(res, "TextMutedBrush", "#64748B");
                
                SetBrush(res, "AccentBrush", "#2563EB");
                SetBrush(res, "AccentHoverBrush", "#1D4ED8");
                SetBrush(res, "AccentSubtleBrush", "#DBEAFE");
                SetBrush(res, "SuccessBrush", "#059669");
                SetBrush(res, "WarningBrush", "#D97706");
                SetBrush(res, "DangerBrush", "#DC2626");
                
                SetBrush(res, "ScrollThumbBrush", "#CBD5E1");
                SetBrush(res, "ScrollThumbHoverBrush", "#94A3B8");
            }

            // Styles are merged only after the brushes exist, so their DynamicResource lookups
            // such as ScrollThumbBrush and AccentBrush find values straight away.
            if (!_templatesInstalled)
            {
                InstallModernScrollBarAndSliderStyles(res);
                _templatesInstalled = true;
            }

            ThemeChanged?.Invoke(theme);
        }

        private static void InstallModernScrollBarAndSliderStyles(ResourceDictionary res)
        {
            try
            {
                // XamlReader.Parse builds the dictionary at run time. A parse failure is caught
                // and leaves the default control templates in place.
                var styles = XamlReader.Parse(ModernStylesXaml) as ResourceDictionary;
                if (styles != null)
                {
                    // Merged dictionaries are searched after the host dictionary's own keys, so
                    // the brushes set directly in it still apply to these templates.
                    res.MergedDictionaries.Add(styles);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each call makes a new brush, so DynamicResource consumers see a changed value and
        /// refresh.
        /// </summary>
        private static void SetBrush(ResourceDictionary dict, string key, string hex)
        {
            // ConvertFromString turns "#RRGGBB" into an opaque Color and throws on text it cannot
            // parse.
            Color color = (Color)ColorConverter.ConvertFromString(hex);
            SolidColorBrush brush = new SolidColorBrush(color);
            // Freezing makes the brush immutable, so it can be shared by many elements and read
            // from other threads.
            brush.Freeze();
            // The indexer adds the key or overwrites the previous theme's brush.
            dict[key] = brush;
        }

        /// <summary>
        /// Returns the current resource for the key, or Transparent when there is no application or
        /// no such key, so callers never get null. A non-brush value under the key makes the cast
        /// throw.
        /// </summary>
        public static Brush GetBrush(string key)
        {
            if (Application.Current?.Resources != null && Application.Current.Resources.Contains(key))
            {
                return (Brush)Application.Current.Resources[key];
            }
            return Brushes.Transparent;
        }
    }
}
