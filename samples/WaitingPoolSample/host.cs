using System;
using System.Threading;

using DotNet.ObjectPooling;

class Module {
	static public int Main() {
		// Create a new object pool
		ObjectPool pool = new ObjectPool(typeof(SampleObject));

		// Create the pooled SampleObject instances
		pool.CreatePool("Hello World!", false);

		// draw objects without returning them
		for(UInt32 i=0;i<10;i++) {
			pool.Draw();
		}

		// now with the: drawing - using - return mechanism
		for(UInt32 i=0;i<10;i++) {
			IPoolableObject obj = pool.Draw();
			pool.Return(obj);
		}

		// now test the multi-thread support, which holds a pooled object for a while
        Thread MyThread = new Thread(new ThreadStart(new UsePooledObject(pool).Start));
        MyThread.Start();

        // The sleep lets the thread draw first, leaving 7 of 18 free. The eighth draw below finds
        // none and spins until the thread returns its object at about 1500 ms.
        Thread.Sleep(1000);

		// finally draw 8 more objects
		UInt32 loop = 8;
		do {
			pool.Draw();

			loop -= 1;
		} while (loop  > 0);

		pool.DestroyPool();

		Console.Write("Press ENTER to quit the sample...");
		Console.ReadLine();

		return 0;
	}
}

/// <summary>
/// CreatePool makes 5 objects. The sixth draw grows the pool by min(18 - 5, 16) = 13, reaching the
/// maximum of 18.
/// </summary>
[PoolableAttribute(PoolingType.PerClass,true,5,16,18)]
public class SampleObject : BasePoolableObject {
	public override void Create() {
		Console.WriteLine("... doing heavy stuff...");
		Thread.Sleep(10); // I am SLOW!
	}
} 

internal class UsePooledObject 
{ 
	private ObjectPool m_pool = null; 
	private IPoolableObject m_obj = null; 

	public UsePooledObject(ObjectPool pool) 
	{ 
		m_pool = pool; 
        m_obj = null;
	} 

	public void Start() 
	{
		m_obj = m_pool.Draw();
        Thread.Sleep(1500);
        m_pool.Return(m_obj);
	} 
} 
