// Stand-in for the Java bridge types of Mono.Android (Java.Lang.Object, Java.IO.File) as 002_ERClientAndroid uses them.
using System;

namespace Java.Lang
{
	public class Object : IDisposable
	{
		/// <summary>Releases the Java peer; a stand-in object has none.</summary>
		public void Dispose()
		{
		}
	}
}

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		public File(string path)
		{
			AbsolutePath = System.IO.Path.GetFullPath(path);
		}

		public string AbsolutePath { get; }
	}
}
