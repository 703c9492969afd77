// Stand-in for Microsoft.Toolkit.Uwp.Notifications (Windows Community Toolkit toasts), which needs the Windows SDK contracts.
// ToastArguments: the key/value activation arguments of a toast or a button, as the add-in's code calls them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Microsoft.Toolkit.Uwp.Notifications
{
	public sealed class ToastArguments : IEnumerable<KeyValuePair<string, string>>
	{
		private readonly List<KeyValuePair<string, string>> _pairs = new List<KeyValuePair<string, string>>();

		public ToastArguments Add(string key, string value)
		{
			if (key == null)
				throw new ArgumentNullException(nameof(key));
			_pairs.RemoveAll(p => p.Key == key);
			_pairs.Add(new KeyValuePair<string, string>(key, value));
			return this;
		}

		public bool Contains(string key) => _pairs.Any(p => p.Key == key);

		public string this[string key]
		{
			get
			{
				foreach (var p in _pairs)
					if (p.Key == key)
						return p.Value;
				throw new KeyNotFoundException($"No argument with the key '{key}'.");
			}
			set => Add(key, value);
		}

		public T GetEnum<T>(string key) where T : struct, Enum => (T)Enum.Parse(typeof(T), this[key]);

		/// <summary>Reads what <see cref="ToString"/> wrote: key=value pairs separated by ';', with %, ; and = escaped.</summary>
		public static ToastArguments Parse(string toastArgumentsStr)
		{
			var result = new ToastArguments();
			if (string.IsNullOrWhiteSpace(toastArgumentsStr))
				return result;
			foreach (var part in toastArgumentsStr.Split(';'))
			{
				if (part.Length == 0)
					continue;
				int eq = part.IndexOf('=');
				if (eq < 0)
					result.Add(Decode(part), null);
				else
					result.Add(Decode(part.Substring(0, eq)), Decode(part.Substring(eq + 1)));
			}
			return result;
		}

		/// <summary>Adds the pairs of <paramref name="other"/> whose keys are not here yet.</summary>
		internal ToastArguments MergedWith(ToastArguments other)
		{
			var result = Parse(ToString());
			if (other != null)
				foreach (var p in other)
					if (!result.Contains(p.Key))
						result.Add(p.Key, p.Value);
			return result;
		}

		public override string ToString()
		{
			return string.Join(";", _pairs.Select(p => p.Value == null ? Encode(p.Key) : Encode(p.Key) + "=" + Encode(p.Value)));
		}

		private static string Encode(string s) => s.Replace("%", "%25").Replace(";", "%3B").Replace("=", "%3D");

		private static string Decode(string s) => s.Replace("%3D", "=").Replace("%3B", ";").Replace("%25", "%");

		public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => _pairs.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
