/*
 * Builds the modal box's content from a caption, message, button set and icon, and records which
 * button ended it. The constructor adds the buttons through AddButton, marks the last one as the
 * cancel button and presets m_result to that button's answer. Each click handler then overwrites
 * m_result before the window closes, and ValvatroMessageBox reads the field once ShowDialog
 * returns.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace CommonUIControl
{
    /// <summary>
    /// The window ValvatroMessageBox shows.
    /// </summary>
    public partial class ValvatroMessageBoxWindow : Window
    {
        /// <summary>
        /// Preset in the constructor to the last button's answer, so closing with Escape or the
        /// title bar yields Cancel, No or, for a lone OK, Yes.
        /// </summary>
        internal ValvatroDialogResult m_result;

        internal ValvatroMessageBoxWindow(string message, string caption, Buttons buttons, Icons icon)
        {
            InitializeComponent();
            Title = caption;
            MessageText.Text = message;

            switch (buttons)
            {
                case Buttons.OKCancel:
                    AddButton("OK", ValvatroDialogResult.Yes);
                    AddButton("Cancel", ValvatroDialogResult.Cancel);
                    break;
                case Buttons.YesNo:
                    AddButton("Yes", ValvatroDialogResult.Yes);
                    AddButton("No", ValvatroDialogResult.No);
                    break;
                case Buttons.YesNoCancel:
                    AddButton("Yes", ValvatroDialogResult.Yes);
                    AddButton("No", ValvatroDialogResult.No);
                    AddButton("Cancel", ValvatroDialogResult.Cancel);
                    break;
                // Buttons.OK and any value outside the enum both get a single OK button, which is
                // then the default and the cancel button at once.
                default:
                    AddButton("OK", ValvatroDialogResult.Yes);
                    break;
            }

            // The last button answers Escape and closing the window.
            Button lastButton = (Button)ButtonPanel.Children[ButtonPanel.Children.Count - 1];
            lastButton.IsCancel = true;
            m_result = (ValvatroDialogResult)lastButton.Tag;

            // Icons.None matches no case, so this stays null and the image is collapsed.
            System.Drawing.Icon systemIcon = null;
            switch (icon)
            {
                case Icons.Error: systemIcon = SystemIcons.Error; break;
                case Icons.Stop: systemIcon = SystemIcons.Hand; break;
                case Icons.Warning: systemIcon = SystemIcons.Warning; break;
                case Icons.Question: systemIcon = SystemIcons.Question; break;
                case Icons.Information: systemIcon = SystemIcons.Information; break;
            }
            if (systemIcon != null)
            {
                IconImage.Source = Imaging.CreateBitmapSourceFromHIcon(systemIcon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            else
            {
                IconImage.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The first button is the default (Enter); the last one answers Escape and closing the window.
        /// </summary>
        private void AddButton(string text, ValvatroDialogResult result)
        {
            Button button = new Button { Tag = result, Content = text, MinWidth = 75, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
            // Only the first button added sees an empty panel, so exactly one button is the
            // default.
            button.IsDefault = ButtonPanel.Children.Count == 0;
            button.Click += (s, e) =>
            {
                // IsCancel is read at click time, so it reflects the flag the constructor sets
                // after all the buttons are added.
                m_result = result;
                // A cancel button closes the window by itself.
                if (!button.IsCancel)
                {
                    DialogResult = true;
                }
            };
            ButtonPanel.Children.Add(button);
        }
    }
}
