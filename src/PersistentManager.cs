/*
 * ReadStore and WriteStore share IPersistentStore's Convert overloads, so one routine passing
 * fields by ref either loads or saves them, depending on which store it receives. WriteStore turns
 * every value into a string and serializes the map to JSON. ReadStore parses that JSON back and
 * overwrites a ref argument only when its key exists.
 */
using LitJson;
using System.Collections;
using System.Collections.Generic;

class ReadStore : IPersistentStore
{
	Dictionary<string, string> m_store;
	
	public ReadStore ( string json )
	{
		m_store = JsonMapper.ToObject<Dictionary<string, string>>(json);
		// If parsing yields null, an empty map is used, so every lookup misses and ref arguments
		// keep their current values.
		if (m_store == null)
		{
			m_store = new Dictionary<string, string>();
		}
	}
	
	public void Convert<T> ( string key, ref T data )
	{
		if (m_store.ContainsKey(key)) 
		{
			data = JsonMapper.ToObject<T>(m_store[key].Replace("'", "\""));
		}
	}
	
	public void Convert ( string key, ref int value )
	{
		if (m_store.ContainsKey(key))
		{
			value = int.Parse(m_store[key]);
		}
	}
	
	public void Convert ( string key, ref float value )
	{
		if (m_store.ContainsKey(key))
		{
			value = float.Parse(m_store[key]);
		}
	}
	
	public void Convert( string key, ref bool flag )
	{
		if (m_store.ContainsKey(key))
		{
			flag = bool.Parse(m_store[key]);
		}
	}
	
	public void Convert( string key, ref string value )
	{
		if (m_store.ContainsKey(key))
		{
			value = m_store[key];
		}
	}
	
	public bool HasKey ( string key )
	{
		return m_store.ContainsKey(key);
	}
}

class WriteStore : IPersistentStore
{
	IDictionary store = new Dictionary<string, object>();
	
	public WriteStore()
	{}
	
	
	public void Convert<T> (string key, ref T data )
	{
		store[ key ] = JsonMapper.ToJson(data).Replace("'", "\\u0027").Replace("\"", "'");
	}
	
	public void Convert ( string key, ref int value )
	{
		store[ key ] = value.ToString();
	}

	public void Convert ( string key, ref float value )
	{
		store[ key ] = value.ToString();
	}
	
	public void Convert( string key, ref bool flag )
	{
		store[ key ] = flag.ToString();
	}
	
	public void Convert( string key, ref string value )
	{
		store[ key ] = value;
	}

	public string WriteToString ()
	{
		return JsonMapper.ToJson(store);
	}
}
