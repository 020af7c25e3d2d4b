using System;
using System.Collections.Generic;
using System.Reflection;
using CUDLR;
using UnityEngine;

public class CheatMenu : MonoBehaviour
{
	public GameObject CheatPrefab;
		
	struct CheatData
	{
		public string name;
		public string description;
		public Action commands;
	};

    public void Start()
    {
		CheatPrefab.SetActive (false);
		// default exit button
		AddCheat("close cheat menu", string.Empty, delegate() { });
		
		AddAllCudlrCommands();
    }

	public void AddCheat(string name, string description, Action commands)
	{
		GameObject cheat = Instantiate(CheatPrefab);
		cheat.SetActive(true);
		cheat.GetComponent<Cheat>().SetCheat(name, description, commands);
		cheat.transform.SetParent(transform, false);
	}

	#if !E2E_CHEATS
		void Awake() { Destroy(this.gameObject); }
	#endif

	void AddAllCudlrCommands()
	{
		Assembly assembly = Assembly.GetExecutingAssembly();
		Type[] types = assembly.GetTypes();
		
		List<CheatData> entries = new List<CheatData>();
		
		foreach (Type type in types)
		{
			MethodInfo[] methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public);
			foreach (MethodInfo method in methods)
			{
				CommandAttribute[] attributes = method.GetCustomAttributes(typeof(CommandAttribute), true) as CommandAttribute[];
				if (attributes.Length == 0)
				{
					continue;
				}
					
				CommandAttribute.Callback callback = Delegate.CreateDelegate(typeof(CommandAttribute.Callback), method, false) as CommandAttribute.Callback;
				if(callback != null) continue;
				
				CommandAttribute.CallbackSimple callbackSimple = Delegate.CreateDelegate(typeof(CommandAttribute.CallbackSimple), method, false) as CommandAttribute.CallbackSimple;
				if(callbackSimple == null) continue;
				
				foreach (CommandAttribute attribute in attributes)
				{
					if (string.IsNullOrEmpty(attribute.m_command) ||
						attribute.m_command.Contains("get") ||
						attribute.m_command.Equals("help") || 
						attribute.m_command.Equals("clear")  )
					{
						continue;
					}

					CheatData cheat;
					cheat.name = attribute.m_command;
					cheat.description = attribute.m_help;
					cheat.commands = () => {callbackSimple();};
					
					entries.Add(cheat);
				}
			}
		}
		
		entries.Sort( (CheatData x, CheatData y) => x.name.CompareTo(y.name) );
		
		foreach (CheatData entry in entries) 
		{
			AddCheat(entry.name, entry.description, entry.commands);
		}
	}
}
