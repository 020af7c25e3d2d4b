/*
 * One cheat-menu entry: SetCheat stores the action and fills both labels, and Execute runs the
 * stored action only if one is set.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class Cheat : MonoBehaviour
{
	public string Description;
	public Action Commands;
	public Text NameLabel;
	public Text DescLabel;
	
	public void SetCheat(string name, string description, Action commands)
	{
		this.Description = description;
		this.Commands = commands;
		this.NameLabel.text = name;
		this.DescLabel.text = description;
	}
	
	public void Execute()
	{
		if(Commands != null)
		{
			Commands();
		}
	}
}
