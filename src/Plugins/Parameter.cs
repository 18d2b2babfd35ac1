/*
 * Describes one plugin input: a String parameter holds an empty Dictionary, while a Dictionary
 * parameter keeps the given items as its choices.
 */
using System;

namespace PhotoCollector.Plugins
{
	public enum ParameterType
	{
		String,
		Dictionary
	}


	public struct Parameter
	{
		public readonly string Name;
		public readonly ParameterType Type;
		public readonly string[] Dictionary;


		public Parameter(string name)
		{
			Name = name;
			Type = ParameterType.String;
			Dictionary = new string[0];
		}
		
		public Parameter(string name, params string[] dictItems)
		{
			Name = name;
			Type = ParameterType.Dictionary;
			Dictionary = dictItems;
		}
	}
	
}
