/*
 * Provides a base for view models that raise PropertyChanged and keeps WinForms controls in sync
 * with their properties. Setters go through SetField, which stores a value only when it differs
 * and then calls OnPropertyChanged for the property and any listed dependents. OnPropertyChanged
 * raises PropertyChanged and, under Mono, per-property "<Property>Changed" events whose handlers
 * are kept in a per-instance dictionary. The Bind methods take a lambda that names a property.
 * They push the model value into a control at once and on each matching PropertyChanged (a null
 * name counts as a match for all), and write control edits back to the property through
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace WelraVex.Utils
{
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // Standard subscribers are notified first and the Mono "<Property>Changed" handlers
            // after, so both binding styles see the same names in the same order.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            RaiseChangedEvents(propertyName);
        }

        #region Mono: "<Property>Changed" events for data bindings

        // Mono's WinForms bindings (control.DataBindings) ignore INotifyPropertyChanged and follow only "<Property>Changed" events.
        // Under mono, every property of a PropertyChangedBase is given such an event (through the TypeDescriptor), raised with PropertyChanged.
        static PropertyChangedBase()
        {
            // Registering the provider on the base type lets the descriptor cover derived view
            // models too; on other runtimes nothing is registered and the dictionary stays empty.
            if (Type.GetType("Mono.Runtime") != null)
                TypeDescriptor.AddProvider(new ChangedEventsProvider(TypeDescriptor.GetProvider(typeof(PropertyChangedBase))), typeof(PropertyChangedBase));
        }

        /// <summary>
        /// Keyed by property name; each value is the combined delegate of every handler attached
        /// through ChangedEventDescriptor, and may be null once all of them are removed.
        /// </summary>
        private readonly Dictionary<string, EventHandler> _changedEventHandlers = new Dictionary<string, EventHandler>();

        private void RaiseChangedEvents(string propertyName)
        {
            // Fast exit for the usual case where no Mono binding has attached any handler.
            if (_changedEventHandlers.Count == 0)
                return;
            if (propertyName == null)
            {
                // A null name means every property changed, so each stored handler fires; the
                // values are copied first so a handler that attaches or detaches events cannot
                // disturb the loop.
                foreach (var handler in new List<EventHandler>(_changedEventHandlers.Values))
                    handler?.Invoke(this, EventArgs.Empty);
            }
            else if (_changedEventHandlers.TryGetValue(propertyName, out var handler))
            {
                // Null-conditional because a key can remain with a null delegate after its last
                // handler was removed.
                handler?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Wraps the existing provider so normal metadata still comes from it and only the event
        /// list is extended.
        /// </summary>
        private class ChangedEventsProvider : TypeDescriptionProvider
        {
            public ChangedEventsProvider(TypeDescriptionProvider parent) : base(parent) { }

            public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance)
                => new ChangedEventsTypeDescriptor(base.GetTypeDescriptor(objectType, instance), objectType);
        }

        private class ChangedEventsTypeDescriptor : CustomTypeDescriptor
        {
            private readonly Type _componentType;

            public ChangedEventsTypeDescriptor(ICustomTypeDescriptor parent, Type componentType) : base(parent)
            {
                _componentType = componentType;
            }

            public override EventDescriptorCollection GetEvents() => GetEvents(null);

            public override EventDescriptorCollection GetEvents(Attribute[] attributes)
            {
                var events = new List<EventDescriptor>();
                // Real events declared on the type are kept as they are.
                foreach (EventDescriptor e in base.GetEvents(attributes))
                    events.Add(e);
                // A synthetic event is added only when no event with that name exists; for a
                // property Name with no NameChanged event, one named NameChanged is added, while
                // an existing one is never duplicated.
                foreach (PropertyDescriptor property in GetProperties())
                    if (events.TrueForAll(e => e.Name != property.Name + "Changed"))
                        events.Add(new ChangedEventDescriptor(_componentType, property.Name));
                return new EventDescriptorCollection(events.ToArray(), true);
            }
        }

        private class ChangedEventDescriptor : EventDescriptor
        {
            private readonly Type _componentType;
            private readonly string _propertyName;

            public ChangedEventDescriptor(Type componentType, string propertyName) : base(propertyName + "Changed", null)
            {
                _componentType = componentType;
                _propertyName = propertyName;
            }

            public override Type ComponentType => _componentType;
            public override Type EventType => typeof(EventHandler);
            public override bool IsMulticast => true;

            public override void AddEventHandler(object component, Delegate value)
            {
                var handlers = ((PropertyChangedBase)component)._changedEventHandlers;
                handlers.TryGetValue(_propertyName, out var current);
                // When no handler is stored yet, current is null and Delegate.Combine(null, value)
                // yields value itself, so the first subscription needs no special case.
                handlers[_propertyName] = (EventHandler)Delegate.Combine(current, value);
            }

            public override void RemoveEventHandler(object component, Delegate value)
            {
                var handlers = ((PropertyChangedBase)component)._changedEventHandlers;
                handlers.TryGetValue(_propertyName, out var current);
                // Removing the last handler leaves null under the key rather than deleting it,
                // which RaiseChangedEvents tolerates.
                handlers[_propertyName] = (EventHandler)Delegate.Remove(current, value);
            }
        }

        #endregion

        protected void NotifyAllPropertiesChanged()
        {
            // A null property name is the INotifyPropertyChanged convention for all properties,
            // and every binding below treats null as a match and refreshes.
            OnPropertyChanged(null);
        }

        protected bool SetField<T>(ref T field, T value, string[] dependentProperties = null, Action<T> callbackOnChange = null, [CallerMemberName] string propertyName = null)
        {
            // Equal values return false with no events and no callback, so repeated assignments
            // from bound controls do not loop back through PropertyChanged.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            // Order is: field stored, own change raised, dependents raised, then callback; for
            // example setting Width from 10 to 12 with dependentProperties {"Area"} raises Width,
            // then Area, then calls callbackOnChange(12).
            OnPropertyChanged(propertyName);

            // Check if there are properties notify change for
            foreach (string property in dependentProperties ?? new string[0])
            {
                OnPropertyChanged(property);
            }

            if (callbackOnChange != null)
                callbackOnChange(value);

            return true;
        }

        /// <summary>
        /// Variant for values held outside a field: the current value is passed in and setValue
        /// stores the new one; it has no change callback.
        /// </summary>
        protected bool SetField<T>(T currentValue, Action<T> setValue, T newValue, string[] dependentProperties = null, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(currentValue, newValue)) return false;
            setValue(newValue);
            OnPropertyChanged(propertyName);

            // Check if there are properties notify change for
            if (dependentProperties != null)
                foreach (string property in dependentProperties)
                {
                    OnPropertyChanged(property);
                }

            return true;
        }

        public void BindComboBox<TValue>(ComboBox comboBox, Expression<Func<TValue>> propertySelector, IList<TValue> dataSource,
            string displayMember = null, string valueMember = null, Func<TValue, string> displayFormat = null, Func<string, TValue> valueFromUserTextEntry = null)
        {
            // Set up DataSource
            if (displayMember != null)
                comboBox.DisplayMember = displayMember;
            // DisplayMember and ValueMember are set before DataSource so the list is shown with
            // those members from the first binding.
            if (valueMember != null)
                comboBox.ValueMember = valueMember;
            comboBox.DataSource = dataSource;

            // Connect to Model when user changes the selection
            MemberExpression propertyExpression = (MemberExpression)propertySelector.Body;
            // propertySelector must be a lambda whose body is a direct property access such as ()
            // => Name; any other shape makes these casts throw.
            PropertyInfo property = (PropertyInfo)propertyExpression.Member;
            comboBox.SelectionChangeCommitted += (sender, e) =>
            {
                // SelectionChangeCommitted fires only for user selections; an item that is not a
                // TValue is ignored.
                if (comboBox.SelectedItem is TValue selectedValue)
                    property.SetValue(this, selectedValue);
            };

            // Connect to Model when user changes the text (i.e. manual edit, which won't trigger selection change)
            // NOTE: If value is not string, you MUST implement and pass valueFromUserTextEntry lambda to translate from string to value type
            comboBox.TextUpdate += (sender, e) =>
            {
                // Typed text reaches the model only for string properties or when a converter is
                // given; otherwise text edits are not written back.
                if (typeof(TValue) == typeof(string))
                    property.SetValue(this, comboBox.Text);
                else if (valueFromUserTextEntry != null)
                    property.SetValue(this, valueFromUserTextEntry(comboBox.Text));
            };

            // Update ComboBox selection when underlying value changes
            void SelectCorrespondingDataSourceValue(TValue value)
            {
                // When the combo has a window handle the update is queued with BeginInvoke onto
                // the control's thread, otherwise it runs directly; any exception from the update
                // is swallowed.
                Action<Action> safeUpdateCombo = (Action action) =>
                {
                    try
                    {
                        if (comboBox.IsHandleCreated)
                            comboBox.BeginInvoke(new MethodInvoker(() => action()));
                        else
                            action();
                    }
                    catch { }
                };

                // For strings the selection is cleared, then set if the text is one of the items,
                // and the text is always written, so values not in the list still show as free
                // text.
                if (value is string valueText)
                {
                    safeUpdateCombo(() => comboBox.SelectedIndex = -1);
                    if (comboBox.Items.Contains(valueText))
                        safeUpdateCombo(() => comboBox.SelectedItem = valueText);
                    safeUpdateCombo(() => comboBox.Text = valueText);
                }
                else
                {
                    // Selection is changed only when it differs, which avoids redundant selection
                    // events; a null value clears the selection.
                    if (comboBox.SelectedItem == null || !comboBox.SelectedItem.Equals(value))
                    {
                        if (value == null)
                            safeUpdateCombo(() => comboBox.SelectedIndex = -1);
                        else
                            safeUpdateCombo(() => comboBox.SelectedItem = value);
                    }

                    // With a display formatter the text is rewritten only when it does not already
                    // match the formatted value.
                    if (displayFormat != null)
                    {
                        string formattedText = displayFormat(value);
                        if (comboBox.Text != formattedText)
                            safeUpdateCombo(() => comboBox.Text = formattedText);
                    }
                }
            }

            PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == property.Name || e.PropertyName == null)
                {
                    // The compiled selector reads the property's current value at the time of the
                    // event rather than relying on the event arguments.
                    TValue value = propertySelector.Compile()();
                    SelectCorrespondingDataSourceValue(value);
                }
            };

            // Select initial value
            SelectCorrespondingDataSourceValue(propertySelector.Compile()());
        }

        public void BindRadioButtonToModel<TValue>(RadioButton radioButton, string propertyName, Expression<Func<TValue>> propertySelector, TValue value)
        {
            MemberExpression propertyExpression = (MemberExpression)propertySelector.Body;
            PropertyInfo property = (PropertyInfo)propertyExpression.Member;

            void SetChecked(TValue newValue)
            {
                // Null matches null, otherwise value.Equals decides; for value 2 and a model value
                // of 2 the button becomes checked.
                bool apply = (value == null && newValue == null) || (value != null && value.Equals(newValue));
                // Writing Checked only when it changes avoids raising CheckedChanged for no
                // reason.
                if (apply != radioButton.Checked)
                    radioButton.Checked = apply;
            };

            SetChecked(propertySelector.Compile()());

            // Only the button becoming checked writes its value; the button that is unchecked as a
            // sibling gets checked writes nothing, so the model ends with the newly checked
            // button's value.
            radioButton.CheckedChanged += (sender, e) => { if (radioButton.Checked) property.SetValue(this, value); };

            PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == property.Name || e.PropertyName == null)
                    SetChecked(propertySelector.Compile()());
            };
        }

        public void BindVisibleToModel<TValue>(Control control, Expression<Func<TValue>> propertySelector, TValue value)
        {
            MemberExpression propertyExpression = (MemberExpression)propertySelector.Body;
            PropertyInfo property = (PropertyInfo)propertyExpression.Member;

            void ApplyValue(TValue newValue)
            {
                // Same match rule as the radio binding: the control is shown only while the
                // property equals value, for example value Mode.Advanced shows it exactly when the
                // property is Mode.Advanced.
                control.Visible = (value == null && newValue == null) || (value != null && value.Equals(newValue));
            };

            PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == property.Name || e.PropertyName == null)
                    ApplyValue(propertySelector.Compile()());
            };

            ApplyValue(propertySelector.Compile()());
        }

        public void BindEnabledToModel<TValue>(Control control, Expression<Func<TValue>> propertySelector, TValue value)
        {
            MemberExpression propertyExpression = (MemberExpression)propertySelector.Body;
            PropertyInfo property = (PropertyInfo)propertyExpression.Member;

            void ApplyValue(TValue newValue)
            {
                // Enabled follows the same equality rule, so the control is enabled only while the
                // property equals value.
                control.Enabled = (value == null && newValue == null) || (value != null && value.Equals(newValue));
            };

            PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == property.Name || e.PropertyName == null)
                    ApplyValue(propertySelector.Compile()());
            };

            ApplyValue(propertySelector.Compile()());
        }

        public void AddBoundListViewItem(ListView listView, string text, Expression<Func<bool>> propertySelector, string toolTip = null)
        {
            MemberExpression propertyExpression = (MemberExpression)propertySelector.Body;
            PropertyInfo property = (PropertyInfo)propertyExpression.Member;
            var checkbox = new BoundListViewItem(text, propertySelector.Compile()(), listView, (value) => {
                // Writing only when the checked state differs from the model prevents a set that
                // would raise PropertyChanged again for no change.
                if (value != propertySelector.Compile()())
                    property.SetValue(this, value);
            }, toolTip);

            listView.Items.Add(checkbox);

            // Connect model to control on external change
            PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == property.Name || e.PropertyName == null)
                {
                    // Setting Checked here raises ItemChecked, but BoundListViewItem ignores it
                    // unless the item is focused, so a model update is not echoed back as a user
                    // edit.
                    checkbox.Checked = propertySelector.Compile()();
                }                
            };
        }

        public class BoundListViewItem : ListViewItem
        {
            public BoundListViewItem(string text, bool value, ListView parent, Action<bool> setProperty, string toolTip = null) : base(text) 
            {
                ToolTipText = toolTip;
                Checked = value;
                // Each item adds its own handler to the shared ItemChecked event and filters for
                // itself.
                parent.ItemChecked += (sender, e) => // Connect control back to model
                {
                    // The focus test separates user clicks from programmatic changes, including
                    // the initial Checked assignment above.
                    if(e.Item == this && e.Item.Focused)  // Only react when this item has the focus
                        setProperty(e.Item.Checked);
                };
            }
        }
    }
}
