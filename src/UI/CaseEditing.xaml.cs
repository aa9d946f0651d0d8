/*
 * Code-behind for a case editing window whose fields bind to a CaseViewModel taken from
 * DataContext, with lists filled from App.CurrentDb. Typing in tbDiag filters a suggestion list by
 * prefix, and Enter, double-click or Down arrow move text and focus between the box and the list.
 * A grid-level key handler makes Enter advance focus, Tab go back, and F5 act as the save button.
 * Both save buttons first push the focused editor's pending text into its binding, then check the
 * logical tree for exception-rule errors before calling a view model save method.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Ambulance.UI
{
    /// <summary>
    /// Interaction logic for CaseEditing.xaml
    /// </summary>
    public partial class CaseEditing : Window
    {
        public CaseEditing()
        {
            InitializeComponent();

            // GetDefaultView returns the collection's shared default view, so the filter set in
            // textBox2_TextChanged applies to this view object rather than to a private copy.
            lbSuggestion.ItemsSource = CollectionViewSource.GetDefaultView(App.CurrentDb.Diags);
            comboBox1.ItemsSource = App.CurrentDb.CallResults;
            comboBox2.ItemsSource = App.CurrentDb.TmResults;
            comboBox4.ItemsSource = App.CurrentDb.DocTypes;
        }

        private void textBox2_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The filter is only applied while the user is typing in the box; programmatic text
            // changes, such as picking a suggestion, hide the list instead.
            if (tbDiag.Text != "" && tbDiag.IsKeyboardFocused)
            {
                CollectionView sugg = lbSuggestion.ItemsSource as CollectionView;
                // Case-sensitive prefix match on Item1: text "ab" keeps an item whose Item1 is
                // "abc" and drops one whose Item1 is "Abc" or "xab". Items must be Tuple<string,
                // string> or the cast throws.
                sugg.Filter = d => ((System.Tuple<string, string>)d).Item1.StartsWith(tbDiag.Text);
                // No match turns the box pink and hides the list, marking text that starts no
                // known entry.
                if (sugg.IsEmpty)
                {
                    tbDiag.Background = System.Windows.Media.Brushes.LightPink;
                    lbSuggestion.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    tbDiag.Background = System.Windows.Media.Brushes.White;
                    lbSuggestion.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else
            {
                tbDiag.Background = System.Windows.Media.Brushes.White;
                lbSuggestion.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void lbSuggestion_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && lbSuggestion.SelectedItem != null)
            {
                tbDiag.Text = (lbSuggestion.SelectedItem as System.Tuple<string, string>).Item1;
                lbSuggestion.Visibility = System.Windows.Visibility.Collapsed;
                // Focus returns to the box with the caret at the end so typing can continue after
                // the chosen value.
                Keyboard.Focus(tbDiag);
                tbDiag.CaretIndex = tbDiag.Text.Length;
            }
        }

        private void lbSuggestion_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (lbSuggestion.SelectedItem == null)
                return;
            tbDiag.Text = (lbSuggestion.SelectedItem as System.Tuple<string, string>).Item1;
            tbDiag.Focus();
            lbSuggestion.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void tbDiag_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Down arrow enters the suggestion list only while it is shown, so the box keeps Down
            // otherwise.
            if (e.Key == Key.Down && lbSuggestion.Visibility != System.Windows.Visibility.Collapsed)
            {
                Keyboard.Focus(lbSuggestion);
            }
        }
        private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                // F5 saves without moving focus and skips the navigation handling below.
                SaveButton_Click(sender, new RoutedEventArgs());
                return;
            };
            UIElement el = e.OriginalSource as UIElement;
            bool isEntryElement = e.OriginalSource is TextBox ||
                e.OriginalSource is ComboBox ||
                e.OriginalSource is DatePicker ||
                e.OriginalSource is RadioButton ||
                e.OriginalSource is CheckBox;


            if (e.Key == Key.Return)
            {
                if (isEntryElement)
                {
                    // Marking Enter handled stops the focused control from also acting on it, so
                    // Enter moves focus to the next control.
                    e.Handled = true;
                    el.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                }

            }
            // Tab on an entry element is handled here and moves focus to the previous element.
            if ((e.Key == Key.Tab))
            {
                if (isEntryElement)
                {
                    e.Handled = true;
                    el.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
                }
            }
        }

        private void cmbGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Runs only when the last input came from the keyboard, so clicking into a combo box
            // does not open its list.
            if (InputManager.Current.MostRecentInputDevice == Keyboard.PrimaryDevice)
            {
                if (e.OriginalSource is ComboBox)
                {

                    // Focus coming from a ComboBoxItem means the user just closed the dropdown, so
                    // focus moves on rather than reopening it.
                    if (!(e.OldFocus is ComboBoxItem))
                    {
                        (e.OriginalSource as ComboBox).IsDropDownOpen = true;
                    }
                    else
                    {
                        (e.NewFocus as UIElement).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    }
                }
                if (e.OriginalSource is TextBox)
                    (e.OriginalSource as TextBox).SelectAll();
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Closing the window by any route calls RevertChanges on the view model.
            CaseViewModel mwData = (CaseViewModel)this.DataContext;
            mwData.RevertChanges();
        }
        private bool ValidateObject(System.Windows.DependencyObject obj)
        {
            // Only errors raised by ExceptionValidationRule, such as failed conversions, count;
            // other rule errors do not block saving.
            bool res = System.Windows.Controls.Validation.GetErrors(obj).Where(p => p.RuleInError is ExceptionValidationRule).Count() == 0;

            if (res == true)
            {
                // Children are checked only while the result is still true, so the walk stops
                // descending after the first failing element.
                foreach (DependencyObject child in System.Windows.LogicalTreeHelper.GetChildren(obj).OfType<System.Windows.DependencyObject>())
                {
                    res &= ValidateObject(child);
                }
            }
            return res;
        }
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // A TextBox binding normally updates its source on lost focus; saving via F5 or a
            // button can leave the last edit uncommitted, so it is pushed explicitly.
            var t = System.Windows.Input.Keyboard.FocusedElement as TextBox;

            if (t != null)
            {
                var b = t.GetBindingExpression(TextBox.TextProperty);
                if (b != null)
                {
                    b.UpdateSource();
                }
            }

            if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.Primitives.DatePickerTextBox)
            {
                // Text typed into the date picker is committed through datePicker1's SelectedDate
                // binding.
                datePicker1.GetBindingExpression(DatePicker.SelectedDateProperty).UpdateSource();
            }
            if (ValidateObject(this))
            {
                CaseViewModel mwData = (CaseViewModel)this.DataContext;
                mwData.Save(null);
            }
            else
                System.Windows.MessageBox.Show("На форме имеются ошибки");

        }

        private void ListBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                comboBox4.Focus();
                // Enter in this list jumps to comboBox4; marking it handled keeps the key from
                // bubbling further.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Same commit and validation steps as SaveButton_Click, but calls SaveMEK on the view
        /// model.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var t = System.Windows.Input.Keyboard.FocusedElement as TextBox;

            if (t != null)
            {
                var b = t.GetBindingExpression(TextBox.TextProperty);
                if (b != null)
                {
                    b.UpdateSource();
                }
            }

            if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.Primitives.DatePickerTextBox)
            {
                datePicker1.GetBindingExpression(DatePicker.SelectedDateProperty).UpdateSource();
            }
            if (ValidateObject(this))
            {
                CaseViewModel mwData = (CaseViewModel)this.DataContext;
                mwData.SaveMEK(null);
            }
            else
                System.Windows.MessageBox.Show("На форме имеются ошибки");

        }
    }
}
