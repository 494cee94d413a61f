// Stand-in for the IDE's runtime: the IDE runs on .NET, where a Binding follows the data source's
// INotifyPropertyChanged (the control is refreshed) and an ErrorProvider bound to the source asks
// IDataErrorInfo for every bound property, and for a binding's property each time that binding
// has written a value. Mono's WinForms does neither, so while the stand-in runs under Mono this
// does both for every open form (looked for before each message): on each PropertyChanged of a
// bound source the bindings on that source read their value again and the source's
// IDataErrorInfo is asked for each bound property (the plug-in's models compute their validity
// there), and after a binding has written its value the source is asked for that property.
// It also makes up for two more differences: Mono's Binding constructor drops its
// formattingEnabled argument (every binding the plug-in makes passes true), so a text that does
// not parse threw out of the message loop instead of keeping the source's value; and a ComboBox
// raises no TextChanged when its text becomes an item's text again, .NET raises it whenever the
// text changes, nor takes the text of an item that is picked while already selected. Mono raises a
// dialog's closing events as soon as its DialogResult is set, before the OK button's Click; .NET
// after it, so a form is followed until it is hidden.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Host
{
    internal class MonoBindingRefresh : IMessageFilter
    {
        private static readonly HashSet<Form> s_attached = new HashSet<Form>();
        private static bool s_installed;

        /// <summary>Does nothing on .NET; under Mono attaches to each open form before the next message is handled.</summary>
        public static void Install()
        {
            if (s_installed || Type.GetType("Mono.Runtime") == null)
                return;
            s_installed = true;
            Application.AddMessageFilter(new MonoBindingRefresh());
        }

        public bool PreFilterMessage(ref Message m)
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                if (s_attached.Add(form))
                    Attach(form);
            return false;
        }

        private static void Attach(Form form)
        {
            List<Binding> bindings = new List<Binding>();
            Collect(form, bindings);
            foreach (Binding b in bindings)
            {
                b.FormattingEnabled = true;
                IDataErrorInfo errors = Source(b) as IDataErrorInfo;
                if (errors != null)
                    b.BindingComplete += (s, e) =>
                    {
                        if (e.BindingCompleteContext == BindingCompleteContext.DataSourceUpdate)
                        {
                            string unused = errors[b.BindingMemberInfo.BindingField];
                        }
                    };
            }
            foreach (INotifyPropertyChanged source in bindings.Select(Source).OfType<INotifyPropertyChanged>().Distinct().ToList())
            {
                bool busy = false;
                PropertyChangedEventHandler handler = (s, e) =>
                {
                    if (busy)
                        return;
                    busy = true;
                    try { Refresh(bindings, source); }
                    finally { busy = false; }
                };
                source.PropertyChanged += handler;
                form.VisibleChanged += (s, e) => { if (!form.Visible) { source.PropertyChanged -= handler; s_attached.Remove(form); } };
                handler(source, new PropertyChangedEventArgs(null));
            }
        }

        private static void Refresh(List<Binding> bindings, object source)
        {
            IDataErrorInfo errors = source as IDataErrorInfo;
            foreach (Binding b in bindings.Where(b => Source(b) == source))
            {
                // Not a list's selected value: Mono clears a list's typed text when the value is
                // not in the list, .NET keeps it (the user's edit has already deselected there).
                if (b.PropertyName != "SelectedValue")
                    b.ReadValue();
                if (errors != null)
                {
                    string unused = errors[b.BindingMemberInfo.BindingField];
                }
            }
        }

        private static object Source(Binding b)
        {
            BindingSource bs = b.DataSource as BindingSource;
            return bs != null ? bs.DataSource : b.DataSource;
        }

        /// <summary>Raises the combo box's TextChanged after each change of its edit's text that Mono did not announce, and sets a picked item's text.</summary>
        private static void FollowText(ComboBox combo)
        {
            Control edit = combo == null ? null : typeof(ComboBox).GetField("textbox_ctrl", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(combo) as Control;
            if (edit == null)
                return;
            MethodInfo onTextChanged = typeof(Control).GetMethod("OnTextChanged", BindingFlags.NonPublic | BindingFlags.Instance);
            string announced = combo.Text;
            combo.TextChanged += (s, e) => announced = combo.Text;
            edit.TextChanged += (s, e) =>
            {
                if (combo.Text != announced)
                    onTextChanged.Invoke(combo, new object[] { EventArgs.Empty });
            };
            // Picking the item that is already selected behind a typed text leaves Mono's text as it was.
            combo.SelectionChangeCommitted += (s, e) =>
            {
                if (combo.SelectedIndex >= 0 && combo.Text != combo.GetItemText(combo.SelectedItem))
                    combo.Text = combo.GetItemText(combo.SelectedItem);
            };
        }

        private static void Collect(Control control, List<Binding> into)
        {
            into.AddRange(control.DataBindings.Cast<Binding>());
            FollowText(control as ComboBox);
            foreach (Control child in control.Controls)
                Collect(child, into);
        }
    }
}
