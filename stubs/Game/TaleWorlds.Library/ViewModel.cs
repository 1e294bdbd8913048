// Stand-in for the game's API: the base of UI data sources; change notifications reach PropertyChanged listeners.
using System;
using System.ComponentModel;

namespace TaleWorlds.Library
{
    public abstract class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChangedWithValue<T>(T value, string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual void OnFinalize()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
    public sealed class DataSourceProperty : Attribute
    {
    }
}
