/*
 * Code-behind for the support request form. Back and submit raise events for a host to act on. The
 * browse button lets the user pick one image file and passes its path out through
 * OnAttachImageClicked, and the remove button clears AttachedImage on the view model. The page
 * itself sends nothing, and submission is left to the OnSubmitClicked subscriber.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using Calrivel.ViewModels;
using System.Windows.Media.Animation;
using Crypto = System.Security.Cryptography;
using Newtonsoft.Json;
using System.IO.Compression;
using RestSharp;
using Microsoft.AppCenter.Analytics;

namespace Calrivel.Views
{
    /// <summary>
    /// Interaction logic for SupportRequestPage.xaml
    /// </summary>
    public partial class SupportRequestPage : Page
    {
        // Message used to send a request for attaching an image
        public event Action<string> OnAttachImageClicked;

        private SupportRequestViewModel viewModel { get { return (SupportRequestViewModel)DataContext; } }

        public SupportRequestPage()
        {
            InitializeComponent();
            FlowDirection = SettingsHelper.Pagedirection;
        }

        public event Action OnBackClicked;
        public event Action OnSubmitClicked;

        private void NavigationBar_BackButtonClicked(object sender, EventArgs e)
        {
            OnBackClicked();
        }

        private void SendRequestButton_Click(object sender, RoutedEventArgs e)
        {
            OnSubmitClicked();
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the WinForms file dialog, whose filter limits choices to .png, .jpeg and .jpg
            // files and which opens in the user's Pictures folder.
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();

            dialog.Multiselect = false;
            dialog.Filter = "Images (*.png,*.jpeg,*.jpg)|*.png;*.jpeg;*.jpg";

            dialog.InitialDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

            // Any result other than OK, such as Cancel, attaches nothing.
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // With Multiselect off at most one name comes back, so only the first path is
                // passed on.
                if (dialog.FileNames.Length > 0)
                {
                    OnAttachImageClicked(dialog.FileNames[0]);
                }
            }
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            viewModel.AttachedImage = "";
        }

    }
}
