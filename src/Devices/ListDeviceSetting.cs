/*
 * Models a setting chosen from labelled options, each an OptionListItem that pairs a shown label
 * with the text the device uses. Options holds every item, and OptionsList holds labels for
 * binding. A selection can arrive by label through UserValue, by device text through DeviceValue,
 * or through an item's Selected flag. Each path updates the selected item, DeviceValue and
 * DeviceCommand. Items call back into SetOptionFromSelected when selected, and the list listens to
 * their PropertyChanged, so setting one Selected flag runs code in both classes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;

namespace CytaRix.Devices
{
    /// <summary>
    /// Infrastructure of a setting that can be changed by a user, but also may target a device
    /// </summary>
    public class ListDeviceSetting : INotifyPropertyChanged, IDeviceSettingTyped<string>
    {
        // User-Facing
        public string Name { get; private set; }
        public string SetCmd { get; private set; }
        public int Length { get; private set; }
        public bool DeviceBound { get; private set; }
        public string DeviceCommand { get; private set; }

        public bool DeviceInSync { get; set; }

        public List<OptionListItem> Options { get; set; }

        public ObservableCollection<string> OptionsList { get; set; }

        private string _UserValue;
        public string UserValue
        {
            get { return _UserValue; }
            set
            {
                // The same label again changes nothing, DeviceInSync included: a selection reports
                // both its label and its device text, so dependent settings are assigned twice.
                if (_UserValue != value)
                {
                    _UserValue = value;
                    // A non-empty label must match exactly one option, since the lookup uses
                    // Single; an empty or null label is stored but selects nothing.
                    SetOptionFromOptionLabel(value);
                    DeviceInSync = false;
                }
            }
        }

        private string _DeviceValue;
        public string DeviceValue
        {
            get { return _DeviceValue; }
            set
            {
                // A device reply always marks the setting in sync; identical text returns without
                // touching the selection.
                DeviceInSync = true;
                if(_DeviceValue != value)
                { 
                    _DeviceValue = value;
                    DeviceCommand = SetCmd + _DeviceValue;
                    // Raises no SettingValueChange directly, but selecting the matching item runs
                    // OptionChangedHandler, which does.
                    SetOptionFromDeviceValue(value);
                }
            }
        }

        // Events
        public event PropertyChangedEventHandler? PropertyChanged;
        public event SettingValueChangeEventHandler? SettingValueChange;

        public ListDeviceSetting(string name, SettingValueChangeEventHandler onChange, string setCmd = "", int setDigits = 0)
        {
            Name = name;
            SettingValueChange += onChange;
            SetCmd = setCmd;
            Length = setDigits;
            OptionsList = new ObservableCollection<string>();
            Options = new List<OptionListItem>();
            DeviceBound = !string.IsNullOrEmpty(setCmd);
        }

        /// <summary>
        /// Each item gets this setting as ListObject and is watched for Selected changes. Labels
        /// should be unique, because later lookups use Single or SingleOrDefault.
        /// </summary>
        public void Add(string label, string deviceValue)
        {
            OptionListItem Option = new() { ListObject = this, OptionLabel = label, DeviceValue = deviceValue, Enabled = true, Selected = false };
            Option.PropertyChanged += new PropertyChangedEventHandler(OptionChangedHandler);
            Options.Add(Option);
            OptionsList.Add(label);
        }

        private void OptionChangedHandler(object? sender, PropertyChangedEventArgs e)
        {
            // Only a change to true matters. The newly selected item's device text is stored and
            // reported through SettingValueChange; DeviceCommand was already rebuilt by
            // SetOptionFromSelected, which the Selected setter calls first.
            if (sender.GetType().Name == "OptionListItem" && (e.PropertyName == "Selected") && ((OptionListItem)sender).Selected)
            {
                _DeviceValue = ((OptionListItem)sender).DeviceValue;
                SettingValueChange?.Invoke(this, _DeviceValue);
            }
        }

        public int FindLabelOption(string label)
        {
            // Returns -1 when no option has the label.
            return Options.FindIndex(w => w.OptionLabel == label);
        }

        public List<bool> GetOptions()
        {
            List<bool> SetupList = new();
            // Returns the Selected flags in the order the options were added.
            Options.ForEach(o => SetupList.Add(o.Selected));
            return SetupList;
        }

        private void SetOptionFromOptionLabel(string optionLabel)
        {
            OptionListItem? newOption = null;

            // Toggle off existing option; found by its flag, since the setter has already stored
            // the new label in _UserValue.
            OptionListItem? lastOption = Options.SingleOrDefault(w => w.Selected);
            if (lastOption != null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("UserValue"));
                lastOption.Selected = false;
            }

            // Toggle on new option
            if (!string.IsNullOrEmpty(optionLabel))
            {
                newOption = Options.Single(w => w.OptionLabel == optionLabel);
                _UserValue = optionLabel;
                _DeviceValue = newOption.DeviceValue;
                DeviceCommand = SetCmd + newOption.DeviceValue;
                
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("UserValue"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DeviceValue"));
                // Here SettingValueChange receives the label, not the device text.
                SettingValueChange?.Invoke(this, optionLabel);

                // Selecting the item goes back through SetOptionFromSelected and
                // OptionChangedHandler, which raise UserValue PropertyChanged and
                // SettingValueChange again, this time with the device text.
                newOption.Selected = true;
            }
        }

        private void SetOptionFromDeviceValue(string deviceValue)
        {
            OptionListItem? newOption = null;

            // Reset current display option
            OptionListItem? currentOption = Options.SingleOrDefault(w => w.OptionLabel == _UserValue);
            if (currentOption != null)
            { currentOption.Selected = false; }

            // Toggle on new value
            if (!string.IsNullOrEmpty(deviceValue))
            {
                // Device text that matches no option leaves the previous item deselected and
                // UserValue unchanged.
                newOption = Options.SingleOrDefault(w => w.DeviceValue == deviceValue);
                if (newOption != null)
                { newOption.Selected = true; }
            }
        }

        public void SetOptionEnable(string option, bool isEnabled)
        {
            OptionListItem Item = Options.Where(w => w.OptionLabel == option).Single();
            if(Item.Enabled != isEnabled)
            {
                Item.Enabled = isEnabled;
                // The collection is replaced, not edited, and holds only enabled labels in the
                // order they were added; PropertyChanged tells bound views to take the new one.
                OptionsList = new ObservableCollection<string>(Options.Where(w => w.Enabled).Select(s => s.OptionLabel).ToList());
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("OptionsList"));
            }
        }

        /// <summary>
        /// Update the pass-back data when the user-facing list has been changed by user index selection
        /// </summary>
        internal void SetOptionFromSelected(string optionLabel)
        {
            // When called from OptionListItem.Selected the flag is already true. DeviceInSync
            // becomes true only if the device already held this option's text.
            if (Options.SingleOrDefault(w => w.OptionLabel == optionLabel).Selected)
            {
                OptionListItem newItem = Options.Single(w => w.OptionLabel == optionLabel);
                DeviceInSync = _DeviceValue == newItem.DeviceValue;
                _DeviceValue = newItem.DeviceValue;
                DeviceCommand = SetCmd + _DeviceValue;
                _UserValue = newItem.OptionLabel;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("UserValue"));
                return;
            }
        }
    }

    /// <summary>
    /// One choice within a ListDeviceSetting. ListObject must be set before Selected is set to
    /// true, because the setter calls back into it.
    /// </summary>
    public class OptionListItem : INotifyPropertyChanged
    {
        // User-Facing
        public ListDeviceSetting ListObject { get; set; }

        public string OptionLabel { get; set; }
        public string DeviceValue { get; set; }

        private bool _Enabled;
        public bool Enabled 
        {
            get { return _Enabled; }
            set
            {
                _Enabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Enabled"));
            }
        }

        private bool _Selected;
        public bool Selected 
        { 
            get { return _Selected; }
            set
            {
                _Selected = value;
                // Only selection calls back; clearing the flag only raises PropertyChanged.
                if (_Selected)
                { 
                    ListObject.SetOptionFromSelected(OptionLabel);
                }
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Selected"));

            }
        }

        // Events
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
