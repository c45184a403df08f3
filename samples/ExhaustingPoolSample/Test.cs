using System;
using DotNet.ObjectPooling;

class Test
{
    static void Main()
    {
		var pool = new ObjectPool(typeof(SampleObject));
		// True lets the pool exhaust, so once nothing is free and the maximum is reached, Draw
		// throws InvalidOperationException instead of waiting.
		pool.CreatePool("Hello World!", true);
		
		// Create an object and do not return it to the pool. 
		for (var index = 0; index < 10; index++)
		{
			pool.Draw();
		}
		
		// Create objects and return them to the pool instead of having them destroyed.
		for (var index = 0; index < 10; index++)
		{
			var instance = pool.Draw();
			pool.Return(instance);
		}
		
		// Demonstrate what will occur when objects are requested from the pool when none are left available. 
		for (var index = 0; index < 9; index++)
		{
			// Each failing draw is caught, so the loop goes on and reports every failure.
			try
			{
				pool.Draw();
			}
			catch(InvalidOperationException ex)
			{
				Console.WriteLine(new String('-',40));
				Console.WriteLine("{0}",ex.Message);
				Console.WriteLine(new String('-',40));
			}
		}
		
		// Destroy the pool.
		pool.DestroyPool();
		pool = null;
		
		Console.Write("Press ENTER to quit the sample...");
        Console.ReadLine();
    }
}
