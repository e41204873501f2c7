/*
 * Drives MyForm and ChooseDialog through their WinForms controls and protected handlers. The tests
 * cover menu hints in the status bar, toolbar buttons tied to menu items, and the items that
 * remove and restore the status bar and toolbar. They also cover the File items that open dialogs,
 * the About box, Exit and its shortcut, and the dialog's OK and Cancel buttons. Item looks a menu
 * item up by its exact text, accelerator ampersand included.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DotNet;
using Xunit;

namespace ChatTests
{
    public class DotNetTests
    {
        private static MyMenuItem Item(MyForm form, string text)
        {
            // Only MyMenuItem items one level below the top menus are searched; First throws when
            // none has the text.
            return form.Menu.MenuItems.Cast<MenuItem>().SelectMany(m => m.MenuItems.Cast<MenuItem>()).OfType<MyMenuItem>().First(m => m.Text == text);
        }

        [Fact]
        public void MenuHintShowsInTheStatusBarUntilTheMenuCloses()
        {
            MyForm form = Ui.Run(() => new MyForm());
            try
            {
                StatusBar bar = form.Controls.OfType<StatusBar>().Single();
                // PerformSelect raises the item's Select event as hovering it would. Its hint must
                // appear in the first status bar panel, and the menu's close must put the default
                // text back.
                Ui.Do(form, () => Item(form, "&Открыть").PerformSelect());
                Assert.Equal("Открыть базу", Ui.Get(form, () => bar.Panels[0].Text));
                Ui.Raise(form, "OnMenuComplete", EventArgs.Empty);
                Assert.Equal("Готово", Ui.Get(form, () => bar.Panels[0].Text));
            }
            finally { Ui.Close(form); }
        }

        [Fact]
        public void ToolbarButtonRunsItsMenuItem()
        {
            MyForm form = Ui.Run(() => new MyForm());
            try
            {
                ToolBar toolBar = form.Controls.OfType<ToolBar>().Single();
                MyToolBarButton cut = toolBar.Buttons.OfType<MyToolBarButton>().Single(b => b.Menu.Text == "&Вырезать");
                int clicks = 0;
                cut.Menu.Click += delegate { clicks++; };
                // The click goes through the toolbar's OnButtonClick with the cut button, as a
                // real click would. The counter hung on cut.Menu shows that the button runs its
                // own menu item's Click.
                Ui.Raise(toolBar, "OnButtonClick", new ToolBarButtonClickEventArgs(cut));
                Assert.Equal(1, clicks);
            }
            finally { Ui.Close(form); }
        }

        [Fact]
        public void ViewMenuHidesAndShowsTheStatusBarAndToolbar()
        {
            MyForm form = Ui.Run(() => new MyForm());
            try
            {
                foreach (string text in new[] { "&СтатусБар", "&Тулбар" })
                {
                    MyMenuItem item = Item(form, text);
                    // Controls are counted whatever their visibility, so a drop from 2 to 1 shows
                    // that each item takes its bar out of form.Controls rather than merely hiding
                    // it.
                    Func<int> bars = () => Ui.Get(form, () => form.Controls.OfType<StatusBar>().Count() + form.Controls.OfType<ToolBar>().Count());
                    // Both items start checked: the first click unchecks and removes the bar, and
                    // the second checks and restores it.
                    Ui.Do(form, () => item.PerformClick());
                    Assert.False(item.Checked);
                    Assert.Equal(1, bars());
                    Ui.Do(form, () => item.PerformClick());
                    Assert.True(item.Checked);
                    Assert.Equal(2, bars());
                }
            }
            finally { Ui.Close(form); }
        }

        [Theory]
        [InlineData("&Открыть", "Открытие")]
        [InlineData("&Сохранить", "Сохранение")]
        [InlineData("&Сохранить как", "Сохранение")]
        [InlineData("&Печать", "PrintPreviewDialog")]
        public void FileMenuItemsOpenTheirDialogs(string item, string title)
        {
            MyForm form = Ui.Run(() => new MyForm());
            try
            {
                // Dialogs are matched by caption or, for the print preview, by type name.
                Func<Form, bool> isDialog = f => f.Text == title || f.GetType().Name == title;
                Ui.AnswerDialog(form, () => Item(form, item).PerformClick(), isDialog, dialog => dialog.Close());
                // No visible matching form may remain once the answered dialog has closed.
                Assert.True(Ui.WaitFor(() => !Ui.Get(form, () => Application.OpenForms.Cast<Form>().Any(f => f.Visible && isDialog(f)))));
            }
            finally { Ui.Close(form); }
        }

        [Fact]
        public void AboutShowsAMessageAndExitClosesTheWindow()
        {
            MyForm form = Ui.Run(() => new MyForm());
            Ui.AnswerDialog(form, () => Item(form, "&О програме").PerformClick(), f => f.GetType().Name == "MessageBoxForm", box => box.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick());
            Assert.True(Ui.Get(form, () => form.Visible));

            // Ctrl+X, the usual cut key, does not run Exit.
            Ui.Do(form, () => { form.Activate(); SendKeys.SendWait("^x"); });
            Assert.True(Ui.Get(form, () => form.Visible));

            // Ctrl+X, the usual cut key, does not run Exit.
            Message key = Message.Create(IntPtr.Zero, 0x100, (IntPtr)Keys.X, IntPtr.Zero);
            // A second route for the same key: ProcessCmdKey, where menu shortcuts are handled, is
            // called directly with Control+X. This way the check holds even when SendKeys reached
            // no window.
            Ui.Do(form, () => typeof(Form).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { key, Keys.Control | Keys.X }));
            Assert.True(Ui.Get(form, () => form.Visible));

            Ui.Do(form, () => Item(form, "В&ыход").PerformClick());
            Assert.True(Ui.WaitFor(() => form.IsDisposed || !Ui.Get(form, () => form.Visible)));
        }

        [Theory]
        [InlineData("Ok", DialogResult.OK)]
        [InlineData("Cancel", DialogResult.Cancel)]
        public void ChooseDialogButtonsCloseItWithTheirResult(string button, DialogResult expected)
        {
            using (ChooseDialog dialog = new ChooseDialog())
            {
                dialog.Shown += delegate { dialog.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick(); };
                // ShowDialog returns once the button clicked from Shown closes the dialog, and its
                // result must be that button's DialogResult.
                Assert.Equal(expected, dialog.ShowDialog());
            }
        }
    }
}
