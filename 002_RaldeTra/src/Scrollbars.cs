/*
 * Replaces the look of every ScrollBar in the application with a thin 8 px bar drawn in Theme
 * colours. A XAML style is built as a string with the thumb and hover colours inserted, parsed
 * with XamlReader, and stored under the ScrollBar type key, making it the implicit style for
 * scroll bars without their own style. The page buttons stay clickable but invisible, and the
 * thumb changes colour on hover.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

namespace JalsaNex;

// Тёмные тонкие полосы прокрутки в цветах Theme для всего приложения (общий файл программы и установщика).
internal static class Scrollbars
{
    public static void Apply(Application app)
    {
        // LineStrong must be a SolidColorBrush, or the cast throws; Color.ToString yields
        // #AARRGGBB text, which XAML accepts as a brush value.
        string thumb = ((SolidColorBrush)Theme.LineStrong).Color.ToString();
        string hover = Theme.MutedColor.ToString();
        // In a $$ raw string only doubled braces interpolate, so {TemplateBinding Orientation}
        // stays literal XAML. The vertical track is reversed so its minimum sits at the top, and
        // horizontal bars swap the 8 px width for an 8 px height.
        string xaml = $$"""
            <Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                   xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="ScrollBar">
              <Setter Property="Background" Value="Transparent"/>
              <Setter Property="Width" Value="8"/>
              <Setter Property="MinWidth" Value="8"/>
              <Setter Property="Template">
                <Setter.Value>
                  <ControlTemplate TargetType="ScrollBar">
                    <Track x:Name="PART_Track" Orientation="{TemplateBinding Orientation}">
                      <Track.DecreaseRepeatButton>
                        <RepeatButton Command="ScrollBar.PageUpCommand" Opacity="0" Focusable="False"/>
                      </Track.DecreaseRepeatButton>
                      <Track.IncreaseRepeatButton>
                        <RepeatButton Command="ScrollBar.PageDownCommand" Opacity="0" Focusable="False"/>
                      </Track.IncreaseRepeatButton>
                      <Track.Thumb>
                        <Thumb>
                          <Thumb.Template>
                            <ControlTemplate TargetType="Thumb">
                              <Border x:Name="Bar" Background="{{thumb}}" CornerRadius="3" Margin="1"/>
                              <ControlTemplate.Triggers>
                                <Trigger Property="IsMouseOver" Value="True">
                                  <Setter TargetName="Bar" Property="Background" Value="{{hover}}"/>
                                </Trigger>
                              </ControlTemplate.Triggers>
                            </ControlTemplate>
                          </Thumb.Template>
                        </Thumb>
                      </Track.Thumb>
                    </Track>
                    <ControlTemplate.Triggers>
                      <Trigger Property="Orientation" Value="Vertical">
                        <Setter TargetName="PART_Track" Property="IsDirectionReversed" Value="True"/>
                      </Trigger>
                    </ControlTemplate.Triggers>
                  </ControlTemplate>
                </Setter.Value>
              </Setter>
              <Style.Triggers>
                <Trigger Property="Orientation" Value="Horizontal">
                  <Setter Property="Width" Value="Auto"/>
                  <Setter Property="MinWidth" Value="0"/>
                  <Setter Property="Height" Value="8"/>
                  <Setter Property="MinHeight" Value="8"/>
                </Trigger>
              </Style.Triggers>
            </Style>
            """;
        // Keying the resource by the type makes this the implicit style for ScrollBar across the
        // application's resources.
        app.Resources[typeof(ScrollBar)] = (Style)XamlReader.Parse(xaml);
    }
}
