/*
 * Defines a pooled object type whose Create override only prints a console message.
 */
using System;
using DotNet.ObjectPooling;

[Poolable(PoolingType.Recyclable, true, 5, 16, 18)]
public class SampleObject : BasePoolableObject 
{
    public override void Create()
	{
		Console.WriteLine("... doing heavy stuff...");
	}
}
