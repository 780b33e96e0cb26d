/*
 * Lets the user pick a court by tapping an image button: its ClassId is persisted in the
 * application properties, passed to the Headlines page that opened this one, and this page is then
 * popped. Pressing shrinks a button; a click or any scroll restores its size.
 */
using System;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValmeRia
{
    // Learn more about making custom code visible in the Xamarin.Forms previewer
    // by visiting https://aka.ms/xamarinforms-previewer
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CourtsPage : ContentPage
    {
        Headlines m_HeadlinesPage;
        string m_SelectedCourt = "";

        public CourtsPage()
        {
            InitializeComponent();
        }
        /// <summary>
        /// The click handler writes back to this Headlines page, so the passed page must be a
        /// Headlines.
        /// </summary>
        public CourtsPage(Page objPage)
        {
            InitializeComponent();
            m_HeadlinesPage = (Headlines)objPage;
        }

        private async void ImageButton_Clicked(object sender, EventArgs e)
        {
            ImageButton objBtn = (ImageButton)sender;
            // Undoes the 0.80 shrink applied when the button was pressed.
            objBtn.Scale = 1;

            m_SelectedCourt = objBtn.ClassId;

            Application.Current.Properties["SelectedCourt"] = m_SelectedCourt;
            // Saving before popping means the choice is already stored when the previous page
            // shows again.
            await Application.Current.SavePropertiesAsync();

            m_HeadlinesPage.SelectedCourt = m_SelectedCourt;

            await Navigation.PopAsync();
        }

        private void ImageButton_Pressed(object sender, EventArgs e)
        {
            ImageButton objBtn = (ImageButton)sender;
            objBtn.Scale = 0.80;
        }

        private void ImageButton_Released(object sender, EventArgs e)
        {
        }
        private void scrView_Scrolled(object sender, ScrolledEventArgs e)
        {
            // Resets every button, because a press can end in a scroll instead of a click, and
            // Released does nothing. Every child of gridCourts must be an ImageButton for this
            // cast to succeed.
            foreach (ImageButton objBtn in gridCourts.Children)
            {
                objBtn.Scale = 1;
            }
        }
    }
}
