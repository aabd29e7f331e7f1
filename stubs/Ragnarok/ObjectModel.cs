// Stands in for the Ragnarok library, which can't be had: only the members that WhaleLibrary
// calls, written from its callers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

using Ragnarok.Utility;

namespace Ragnarok.ObjectModel
{
	/// <summary>
	/// A change of the named property also raises PropertyChanged for the property that
	/// carries this attribute.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
	public sealed class DependOnPropertyAttribute : Attribute
	{
		public DependOnPropertyAttribute(string propertyName)
		{
			this.PropertyName = propertyName;
		}

		public string PropertyName { get; private set; }
	}

	/// <summary>
	/// Keeps property values by name and raises PropertyChanged when one changes.
	/// </summary>
	public class NotifyObject : INotifyPropertyChanged
	{
		private readonly object syncRoot = new object();
		private readonly Dictionary<string, object> values = new Dictionary<string, object>();

		public event PropertyChangedEventHandler PropertyChanged;

		public object SyncRoot
		{
			get { return this.syncRoot; }
		}

		/// <summary>
		/// Takes the same monitor as lock (SyncRoot) until the result is disposed.
		/// </summary>
		public IDisposable LazyLock()
		{
			Monitor.Enter(this.syncRoot);
			return new ActionOnDispose(() => Monitor.Exit(this.syncRoot));
		}

		protected T GetValue<T>([CallerMemberName] string name = null)
		{
			lock (this.syncRoot)
			{
				object value;
				return this.values.TryGetValue(name, out value) ? (T)value : default(T);
			}
		}

		protected void SetValue<T>(T value, [CallerMemberName] string name = null)
		{
			SetValue(name, value);
		}

		protected void SetValue<T>(string name, T value)
		{
			lock (this.syncRoot)
			{
				object old;
				if (this.values.TryGetValue(name, out old) && Equals(old, value))
					return;

				this.values[name] = value;
			}

			RaisePropertyChanged(name);
		}

		private void RaisePropertyChanged(string name)
		{
			var handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(name));

			var dependents = GetType().GetProperties()
				.Where(p => p.GetCustomAttributes(typeof(DependOnPropertyAttribute), true)
					.Cast<DependOnPropertyAttribute>().Any(a => a.PropertyName == name));
			foreach (var property in dependents)
				RaisePropertyChanged(property.Name);
		}
	}
}
