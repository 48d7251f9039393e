namespace TeltaBex
{
    public partial class LoginPage : ContentPage
    {
        public LoginPage()
        {
            InitializeComponent();
            BackgroundColor = Color.FromArgb(ApiAccess.LoginPageBackColor);

            var lAccount = App.Instance.Api.Cache.Account;
            if (lAccount != null)
            {
                txtAccount.Text = lAccount.AccountName;
                txtUsername.Text = lAccount.Username;
                txtPassword.Text = lAccount.Password;
                chkRememberMe.IsToggled = true;
            }
            chkAutoLogin.IsToggled = App.Instance.Api.Cache.AutoLogin;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await App.Instance.Api.UpdateBLEUI(chkBleStatic, chkBleRoll, cmbBLEDevSel, PTG, chkBleStaticlbl, chkBleRolllbl, cmbBLEDevSellbl, null, false);
            // Hooked up once filled, so that filling the views doesn't store half-filled choices.
            chkBleStatic.CheckedChanged += PhoneTag_Changed;
            chkBleRoll.CheckedChanged += PhoneTag_Changed;
            cmbBLEDevSel.SelectedIndexChanged += PhoneTag_Changed;
        }

        private async void PhoneTag_Changed(object sender, EventArgs e)
        {
            cmbBLEDevSellbl.IsVisible = cmbBLEDevSel.IsVisible = chkBleRoll.IsChecked;
            await App.Instance.Api.UpdateBLESettings(chkBleStatic, chkBleRoll, cmbBLEDevSel);
        }

        private async void Login_Clicked(object sender, EventArgs e)
        {
            btnLogin.IsEnabled = false;
            actLoading.IsRunning = true;
            lblMessage.Text = "";
            try
            {
                var lResult = await App.Instance.Api.Login(txtAccount.Text, txtUsername.Text, txtPassword.Text, chkRememberMe.IsToggled, chkAutoLogin.IsToggled);
                if (lResult == LoginResult.Success)
                {
                    await App.Instance.Api.StartTracking(false);
                    Window.Page = new FleetMapPage();
                }
                else
                {
                    // The server's own reason, or the network failure, as ErrorHandler logged it.
                    lblMessage.Text = App.Instance.Api.ErrorLog.LastOrDefault()?.Message;
                }
            }
            finally
            {
                actLoading.IsRunning = false;
                btnLogin.IsEnabled = true;
            }
        }
    }
}
