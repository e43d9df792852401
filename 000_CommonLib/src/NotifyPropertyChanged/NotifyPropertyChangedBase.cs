using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace CommonLib.NotifyPropertyChanged
{
    /// <summary>
    /// Raises PropertyChanged by the caller's name, by a given name or by a property expression,
    /// e.g. NotifyPropertyChanged(() => Title).
    /// </summary>
    public abstract class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void NotifyPropertyChanged<T>(Expression<Func<T>> property)
        {
            NotifyPropertyChanged(((MemberExpression)property.Body).Member.Name);
        }
    }
}
