/*
 * Checks the custom title bar's layout and the maximize toggle, reached by its button, a title
 * double-click and F11, then closes the window through the × button.
 */
namespace PopoChat.Tests;

public class WindowTests
{
    [Fact]
    public void CaptionButtonsSitAtTheRightAndMaximizeTogglesWithTheWorkArea()
    {
        Ui.WithWindow((form, _) =>
        {
            var bar = Ui.TitleBar(form);
            var buttons = bar.Controls.OfType<Button>().ToDictionary(b => b.Text);
            Assert.Equal(44, bar.Height);
            Assert.Equal("泡泡Chat", Ui.TitleText(form).Text.Substring(0, 6));
            // Buttons sit 42 pixels apart leftward from the right edge, each 6 pixels down.
            Assert.Equal(new Point(bar.Width - 48, 6), buttons["×"].Location);
            Assert.Equal(new Point(bar.Width - 90, 6), buttons["□"].Location);
            Assert.Equal(new Point(bar.Width - 132, 6), buttons["–"].Location);

            var normal = form.Bounds;
            var workArea = Screen.FromControl(form).WorkingArea;
            buttons["□"].PerformClick();
            // Maximizing fills the screen's working area, not the whole screen, and the button
            // glyph switches to the restore symbol.
            Assert.Equal(workArea, form.Bounds);
            Assert.Equal("❐", buttons["□"].Text);
            Ui.Raise(Ui.TitleText(form), "OnDoubleClick", EventArgs.Empty);
            Assert.Equal(normal, form.Bounds);
            Assert.Equal("□", buttons["□"].Text);
            Ui.Press(form, Keys.F11);
            Assert.Equal(workArea, form.Bounds);
            Ui.Press(form, Keys.F11);
            Assert.Equal(normal, form.Bounds);

            buttons["×"].PerformClick();
            // Either disposal or mere hiding counts as closed.
            Assert.True(form.IsDisposed || !form.Visible);
        });
    }
}
