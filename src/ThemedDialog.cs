/*
 * Builds a fixed-size modal box from top to bottom: a title, a word-wrapped message sized by
 * measuring its text, an optional extra button, then a row of answer buttons placed from the
 * right. Each answer button stores its index in _result before closing, and the static methods
 * return that index; a dialog closed any other way leaves it at -1. Confirm and ConfirmRisky turn
 * index 0 into true.
 */
namespace OrbitLauncher;

/// <summary>
/// OrbitLauncher's own replacement for a message box and a confirmation: same buttons and palette as the rest of the program.
/// Call the static methods - they're the form's whole interface.
/// </summary>
sealed class ThemedDialog : ThemedForm
{
    /// <summary>
    /// Stays -1 unless a button's Click handler runs, so a caller comparing with 0 treats a closed
    /// window as a no.
    /// </summary>
    int _result = -1;

    private ThemedDialog(string title, string message, string[] buttons, string? linkText, Action? linkAction, int defaultButton = 0)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;

        int width = S(440), pad = S(22);

        var heading = new ThemedLabel(title, LabelKind.Title) { Location = new Point(pad, S(18)) };
        var text = new ThemedLabel(message, LabelKind.Normal)
        {
            AutoSize = false,
            Location = new Point(pad, S(50)),
        };
        // The width is fixed at the wrapping width and the height is unlimited, so only the height
        // is computed; the label then gets that height plus a small margin.
        var measured = TextRenderer.MeasureText(message, text.Font,
            new Size(width - pad * 2, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        text.Size = new Size(width - pad * 2, measured.Height + S(4));

        Controls.Add(heading);
        Controls.Add(text);

        int y = text.Bottom + S(8);

        if (linkText is not null && linkAction is not null)
        {
            // Sits on its own line under the message, apart from the row of answer buttons.
            var link = new ThemedButton(linkText, ButtonKind.Secondary)
            {
                Location = new Point(pad, y + S(8)),
            };
            link.Width = TextRenderer.MeasureText(linkText, link.Font).Width + S(32);
            link.Click += (_, _) => linkAction();
            Controls.Add(link);
            y = link.Bottom;
        }

        y += S(20);

        // Buttons are laid out from the right, in the same order Windows puts them (OK before Cancel), so it reads naturally.
        int x = width - pad;
        ThemedButton? accept = null, cancel = null;
        // Traced at a scale where S(n) is n, with buttons Save and Cancel: x starts at 418, Cancel
        // (width 92) goes at 326, x moves to 318, and Save lands at 226, so index 0 ends up
        // leftmost.
        for (int i = buttons.Length - 1; i >= 0; i--)
        {
            var b = new ThemedButton(buttons[i], i == 0 ? ButtonKind.Primary : ButtonKind.Secondary);
            b.Width = Math.Max(S(92), TextRenderer.MeasureText(buttons[i], b.Font).Width + S(32));
            x -= b.Width;
            b.Location = new Point(x, y);
            x -= S(8);

            // The for loop's i is one variable shared by every iteration, so capturing it directly
            // would give every handler the value it has after the loop ends, -1.
            int index = i;
            b.Click += (_, _) =>
            {
                _result = index;
                DialogResult = DialogResult.OK;
            };
            Controls.Add(b);
            if (i == defaultButton) accept = b;  // by default the FIRST (leftmost) button, unless the caller picks another
            // ??= keeps only the first assignment, and the reverse loop makes that the highest
            // index.
            cancel ??= b;                        // Escape takes the last (rightmost) button
        }

        AcceptButton = accept;
        CancelButton = cancel;
        if (accept is not null) ActiveControl = accept; // start with focus on the default button

        ClientSize = new Size(width, y + S(32) + S(20));
    }

    public static int Ask(IWin32Window? owner, string title, string message, params string[] buttons)
        => AskWithLink(owner, title, message, null, null, buttons);

    /// <summary>Ask a question and also offer a single secondary action on its own line above the answer buttons.</summary>
    public static int AskWithLink(IWin32Window? owner, string title, string message, string? linkText, Action? linkAction, params string[] buttons)
    {
        // An empty list would leave no way to answer, so it falls back to a single OK.
        if (buttons.Length == 0) buttons = ["OK"];
        using var dialog = new ThemedDialog(title, message, buttons, linkText, linkAction);
        dialog.ShowModal(owner);
        return dialog._result;
    }

    public static void Info(IWin32Window? owner, string title, string message) => Ask(owner, title, message, "OK");

    public static bool Confirm(IWin32Window? owner, string title, string message, string yes) => Ask(owner, title, message, yes, "Cancel") == 0;

    /// <summary>
    /// Asks before something that can't be undone. The default button is the safe one - Escape does the same (it takes the LAST button, Cancel), so a reader impatient to get this out of the way can't press Enter on it by mistake.
    /// </summary>
    public static bool ConfirmRisky(IWin32Window? owner, string title, string message, string yes)
    {
        using var dialog = new ThemedDialog(title, message, [yes, "Cancel"], null, null, defaultButton: 1);
        dialog.ShowModal(owner);
        return dialog._result == 0;
    }
}
