using System;

/// <summary>
/// Shared parts packages an ExceptionTexture_PartsCommon reads; flags combine.
/// </summary>
[Flags]
public enum ExceptionTexture_PartsCommon_File
{
	Body = 1,
	Body_M = 2,
	Ghost = 4
}
