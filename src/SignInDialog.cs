using System.Windows;
using System.Windows.Controls;

namespace Dordatra;

/// <summary>
/// Asks for an account and its password, or offers a sign-in typed earlier in one click. The password is encrypted
/// as soon as OK is pressed.
/// </summary>
public sealed class SignInDialog : ToolDialog
{
    /// <summary>The sign-in chosen or typed; set before the dialog closes with true.</summary>
    public Engine.SignIn? Result { get; private set; }

    private readonly TextBox account;
    private readonly PasswordBox password = new() { MinHeight = 32 };
    private readonly Button ok;

    /// <param name="scope">What the sign-in is for, shown above the boxes; nothing when empty.</param>
    /// <param name="stop">What Cancel does, shown above the buttons; nothing when empty.</param>
    public SignInDialog(Window owner, string forWhom, string message, string user,
                        IReadOnlyList<(string Label, Engine.SignIn Value)> offers, string scope, string stop)
        : base(owner, "Sign in", 520)
    {
        Body.Children.Add(Text(message, 16, "Text", bold: true));
        Body.Children.Add(Text("For " + forWhom, 12.5, "Dim", topMargin: 4));
        if (scope.Length > 0) Body.Children.Add(Text(scope, 12.5, "Text", topMargin: 10));
        // The offered value is handed back as it is, because the window compares it with what it remembers.
        foreach (var offer in offers)
        {
            var use = new Button
            {
                Content = "Use " + offer.Value.User + " (" + offer.Label + ")", Style = (Style)FindResource("Btn"),
                HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0)
            };
            use.Click += (_, _) => { Result = offer.Value; DialogResult = true; };
            Body.Children.Add(use);
        }
        Body.Children.Add(Label("Account", 14));
        account = new TextBox { Text = user, MinHeight = 32, Margin = new Thickness(0, 4, 0, 0) };
        Body.Children.Add(account);
        Body.Children.Add(Label("Password", 10));
        password.Margin = new Thickness(0, 4, 0, 0);
        Body.Children.Add(password);
        if (stop.Length > 0) Body.Children.Add(Text(stop, 12.5, "AmberInk", topMargin: 14));

        Body.Children.Add(Buttons);
        Button("Cancel", cancel: true);
        ok = Button("Sign in", primary: true);
        ok.Click += (_, _) =>
        {
            using var secure = password.SecurePassword;
            Result = Engine.SignIn.From(account.Text.Trim(), secure);
            DialogResult = true;
        };
        account.TextChanged += (_, _) => Enable();
        password.PasswordChanged += (_, _) => Enable();
        // A filled-in account puts the cursor in the password box.
        Loaded += (_, _) => { Activate(); if (account.Text.Length > 0) password.Focus(); else account.Focus(); };
        Enable();
    }

    /// <summary>OK needs an account and a password.</summary>
    private void Enable()
    {
        using var secure = password.SecurePassword;
        ok.IsEnabled = account.Text.Trim().Length > 0 && secure.Length > 0;
    }
}
