/*
 * Holds a lazily created shared instance with a data directory path and a flag; the public
 * constructor also permits separate instances.
 */
using System;

public class Environment
{
	private static Environment _instance;

	public string DarkSoulsDataDir;

	public bool DarkSoulsUnpatched;

	public static Environment Instance
	{
		get
		{
			if (Environment._instance == null)
			{
				Environment._instance = new Environment();
			}
			return Environment._instance;
		}
	}

	public Environment()
	{
	}
}
