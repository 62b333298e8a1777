namespace Plugin.SEM.Infrastructure.Shared
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.Serialization;

    /// <summary>
    /// Keeps property values by name and raises PropertyChanged when one changes; a change inside
    /// a bindable value is raised again as a dotted path, the holding property's name first
    /// (e.g. "MeaSettings.NumberOfFramesString").
    /// </summary>
    [DataContract]
    public abstract class BindableBase : INotifyPropertyChanged
    {
        private Dictionary<string, object> values;

        public event PropertyChangedEventHandler PropertyChanged;

        private Dictionary<string, object> Values => values ?? (values = new Dictionary<string, object>());

        /// <summary>The stored value, or null when none was set.</summary>
        protected dynamic Get([CallerMemberName] string propertyName = null) => Values.TryGetValue(propertyName, out var value) ? value : null;

        protected void Set(object value, [CallerMemberName] string propertyName = null)
        {
            Values.TryGetValue(propertyName, out var old);
            if (Equals(old, value))
            {
                return;
            }

            if (old is INotifyPropertyChanged oldChild)
            {
                oldChild.PropertyChanged -= ChildChanged;
            }
            if (value is INotifyPropertyChanged child)
            {
                child.PropertyChanged += ChildChanged;
            }

            Values[propertyName] = value;
            OnPropertyChanged(propertyName);
        }

        private void ChildChanged(object sender, PropertyChangedEventArgs e)
        {
            foreach (var entry in new List<KeyValuePair<string, object>>(Values))
            {
                if (ReferenceEquals(entry.Value, sender))
                {
                    OnPropertyChanged($"{entry.Key}.{e.PropertyName}");
                }
            }
        }

        /// <summary>Takes the other's stored values and drops those it has not set, telling each change.</summary>
        protected void CopyValuesFrom(BindableBase other)
        {
            foreach (var name in new HashSet<string>(Values.Keys) { }.Union(other.Values.Keys).ToList())
            {
                other.Values.TryGetValue(name, out var value);
                Set(value, name);
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Plugin.SEM.Infrastructure.Shared
{
    using System.Runtime.Serialization;

    /// <summary>The base of the parameters that are stored with a project and follow their changes.</summary>
    [DataContract]
    public abstract class SerializableBase : BindableBase
    {
    }
}
