/*
 * Login form: Enter or the login button runs ExecuteLogin, which checks the email and password
 * fields, tests the server connection, calls ApiController.Login and on success raises the
 * bubbling LoggedIn routed event. MainWindow handles that event by rebuilding its content from
 * SettingsData, which replaces this view. The sign-up and forgot-password links and buttons ask
 * ApiController for an address and open it in the browser only when one is returned.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Documents;
using brabelia.lib;

namespace BrabeLia
{
    public partial class LoginView : UserControl
    {
        /// <summary>
        /// Bubbling lets an ancestor such as MainWindow, which adds a handler for this event,
        /// receive it when this control raises it.
        /// </summary>
        public static readonly RoutedEvent LoggedInEvent = EventManager.RegisterRoutedEvent(
            "LoggedIn", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(LoginView));

        public LoginView()
        {
            InitializeComponent();
        }

        public event RoutedEventHandler LoggedIn
        {
            add { AddHandler(LoggedInEvent, value); }
            remove { RemoveHandler(LoggedInEvent, value); }
        }

        protected bool IsValid()
        {
            var fields = new List<IFieldValidator>();
            bool success;

            // Both fields are required; their invalidation and reset handlers only write debug
            // output, so the user learns of a failure only through the message box below.
            fields.Add(new FieldValidator(
                "Email",
                textBoxEmail.Text,
                FieldValidator.ValidationTypes.Email,
                true,
                invalidation: delegate(string message)
                {
                    Diagnostic.Debug("called invalidate");
                },
                reset: delegate(string message)
                {
                    Diagnostic.Debug("called reset");
                })
            );

            fields.Add(new FieldValidator(
                "Password",
                textBoxPassword.Password,
                FieldValidator.ValidationTypes.Password,
                true,
                invalidation: delegate(string message)
                {
                    Diagnostic.Debug("called invalidate");
                },
                reset: delegate(string message)
                {
                    Diagnostic.Debug("called reset");
                })
            );

            // This pass only marks failing fields; the next pass checks again, counts failures and
            // marks them once more, so each failing field's handler is called twice.
            foreach (IFieldValidator field in fields)
            {
                if (!field.IsValid())
                {
                    field.MarkInvalid();
                }
            }

            int failures = 0;

            foreach (IFieldValidator field in fields)
            {
                if (!field.IsValid())
                {
                    ++failures;
                    field.MarkInvalid();
                }
            }

            // One message box covers any number of failures; a bad email and a one-character
            // password give failures = 2 and still a single box.
            if (failures > 0 )
            {
                MessageBox.Show(ContentStrings.CorrectFields);
                success = false;
            }
            
            else
            {
                success = true;
            }

            return success;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Enter pressed in a child such as the password box reaches this control unless the
            // child handled it; base is still called so other key handling goes on.
            if (e.Key == Key.Enter)
            {
                this.ExecuteLogin();
            }

            base.OnKeyDown(e);
        }

        private void ButtonLogin_Click(object sender, RoutedEventArgs e)
        {
            this.ExecuteLogin();
        }

        private void ExecuteLogin()
        {
            // The wait cursor is reset on every outcome; on success only after the LoggedIn
            // handlers have run.
            this.Cursor = Cursors.Wait;

            if (!this.IsValid())
            {
                this.Cursor = Cursors.Arrow;
                return;
            }

            else if (!ServiceController.CheckConnection())
            {
                this.Cursor = Cursors.Arrow;
                MessageBox.Show("Unable to connect to server. Please add https://www.vendor.example to your trusted sites, or contact brabelia support http://support.vendor.example/home");
            }

            else
            { 
                ApiController api = new ApiController();
                // A false result covers a wrong email or password, since the shape of both fields
                // was already checked above.
                if (!api.Login(textBoxEmail.Text, textBoxPassword.Password))
                {
                    this.Cursor = Cursors.Arrow;
                    MessageBox.Show(ContentStrings.InvalidEmailOrPassword);
                }
                else
                {
                    // RaiseEvent runs the handlers before returning, so MainWindow has already
                    // rebuilt its content when the cursor is reset.
                    this.RaiseLoggedInEvent();
                    this.Cursor = Cursors.Arrow;
                }
            }
        }

        private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Hyperlink link = sender as Hyperlink;
            var url = string.Empty;

            ApiController api = new ApiController();
            if (link != null)
            {
                // The link's Tag picks the address, compared in lowercase; any other tag leaves
                // url empty and nothing opens.
                switch (link.Tag.ToString().ToLower())
                {
                    case "signup":
                        url = api.GetRegisterUrlString();
                        break;
                    case "forgotpassword":
                        url = api.GetForgotPasswordUrlString();
                        break;
                }
            }

            if (!string.IsNullOrEmpty(url))
            {
                System.Diagnostics.Process.Start(url);
            }

            e.Handled = true;
        }

        private void ButtonSignUp_Click(object sender, RoutedEventArgs e)
        {
            ApiController api = new ApiController();
            string url = api.GetRegisterUrlString();

            if (!string.IsNullOrEmpty(url))
            {
                System.Diagnostics.Process.Start(url);
            }

            e.Handled = true;
        }

        private void ButtonForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            ApiController api = new ApiController();
            string url = api.GetForgotPasswordUrlString();

            if (!string.IsNullOrEmpty(url))
            {
                System.Diagnostics.Process.Start(url);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Triggers login event.
        /// </summary>
        private void RaiseLoggedInEvent()
        {
            var e = new RoutedEventArgs(LoggedInEvent);
            RaiseEvent(e);
        }
    }
}
