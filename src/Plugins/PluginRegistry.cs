using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PhotoCollector.Plugins
{
	public class PluginRegistry
	{
		#region Constants
		/// <summary>
		/// The folder is relative to the current working directory, not to the program's location.
		/// </summary>
		const string PLUGINS_FOLDER = @".\plugins";
		const string PLUGIN_EXT = "*.pcp";
		#endregion
		
		#region Fields
		List<Plugin> Plugins;
		#endregion
		
		#region Properties
		public IEnumerable<string> PluginNames
		{
			get
			{
				return Plugins.Select(p => p.Name);
			}
		}
		#endregion
		
		#region Indexator
		public Plugin this[int index]
		{
			get
			{
				try
				{
					// Negative indices are not checked here; List throws its own
					// ArgumentOutOfRangeException for them.
					if (index >= Plugins.Count) // Если индекс out of range
					{
						throw new ArgumentOutOfRangeException("Plugins", index, "Parameter 'index' is out of range.");
					}
					
					// Plugins are parsed lazily on first access and stay loaded until the next
					// rescan.
					if (!Plugins[index].IsLoaded) // Если файл плагина ещё не был распарсен
					{
						Plugins[index].Load();
					}

					return Plugins[index];
				}
				catch
				{
					throw;
				}
			}
		}


		public Plugin this[string key]
		{
			get
			{
				try
				{
					if (!Plugins.Any(p => p.Name == key)) // Если ключа нет в списке плагинов
					{
						throw new KeyNotFoundException("Key not found in plugins");
					}
					
					// Single throws if two plugin files share a name, e.g. "a.pcp" in the folder
					// listed twice cannot happen, but names differing only in extension suffix do
					// not collide.
					if (!(from p in Plugins where p.Name == key select p).Single().IsLoaded) // Если файл плагина ещё не был распарсен
					{
						(from p in Plugins where p.Name == key select p).Single().Load();
					}

					return (from p in Plugins where p.Name == key select p).Single();
				}
				catch
				{
					throw;
				}
			}
		}
		#endregion

		#region Constructor
		public PluginRegistry()
		{
			Plugins = new List<Plugin>();
			ScanForPlugins();
		}
		#endregion
		
		#region Public Methods
		public void ScanForPlugins()
		{
			// A rescan drops every loaded plugin, so each one is parsed again on its next access.
			Plugins.Clear();

			if (Directory.Exists(PLUGINS_FOLDER))
			{
				Plugins.AddRange((from pn in Directory.EnumerateFiles(PLUGINS_FOLDER, PLUGIN_EXT) // Для каждого файла с расширением PLUGIN_EXT в папке PLUGINS_FOLDER
				                  select new Plugin(Path.GetFileNameWithoutExtension(pn), pn))); // Создать экземпляр Plugin, добавить в Plugins
			}
		}
		#endregion
	}
}
