/*
 * Xamarin.Forms page that shows the current short time in lbl when it is built; the button handler
 * does nothing.
 */
using System;
using EvreBex.Lab;
using EvreBex.Server;
using Normevio;
using EvreBex.Utils;
using EvreBex.Common;
using Xamarin.Forms;


namespace xfapp {
    public partial class MainPage : ContentPage {
        public MainPage() {
            this.InitializeComponent();
            lbl.Text = DateTime.Now.ToShortTimeString(); 
        }

        void Button_Clicked(object sender, EventArgs e) {
        }
    }
}
