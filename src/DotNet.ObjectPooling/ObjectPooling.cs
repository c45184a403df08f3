#define DEBUG

using System;
using System.Collections;
using System.Threading;

namespace DotNet.ObjectPooling
{
	/// <summary>
	/// Construct (only for constructable types) and then Create run when the pool makes an object.
	/// Activate runs on each draw from the free stack, Deactivate on Return and in DestroyPool,
	/// then Destroy.
	/// </summary>
	public interface IPoolableObject
	{
		void Construct(object configuration);
		void Create();
		void Activate();
		void Deactivate();
		void Destroy();
	}
		
	public class BasePoolableObject : IPoolableObject
	{
		protected internal object m_configuration;

		protected BasePoolableObject()
		{
			m_configuration = null;
		}

		public virtual void Construct(object configuration)
		{
			// saving the configuration of the current instance
			m_configuration = configuration;
		}

		public virtual void Create()
		{
		}

		public virtual void Activate()
		{
		}
		
		public virtual void Deactivate()
		{
		}
		
		public virtual void Destroy()
		{
		}

		/// <summary>
		/// Stays null unless the pooled type is constructable, since only then does the pool call
		/// Construct.
		/// </summary>
		public object Configuration
		{
			get
			{
				return m_configuration;
			}
		}
	}
	
	[Flags]
	public enum PoolingType : int
	{
		WeakReferences = 0x00000002,
		NormalPooling = 0x00000001,
		/// <summary>
		/// Equals NormalPooling | WeakReferences (1 | 2 = 3).
		/// </summary>
		WeakPooling = 0x00000003,
		Runtime = 0x00000004,
		Recyclable = 0x00000008,
		PerClass = 0x00000010
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple=false)]
	public class PoolableAttribute : Attribute
	{
		private PoolingType m_poolingType;
		private bool		m_constructable;
		private int			m_minPoolSize;
		private int			m_preferedPoolSize;
		private int			m_maxPoolSize;
		private int			m_creationTimeout;

		private const bool DefaultConstructable = false;
		private const PoolingType DefaultPoolingType = PoolingType.NormalPooling;
		private const int DefaultMinPoolSize = 1;
		private const int DefaultPreferedPoolSize = 16;
		private const int DefaultMaxPoolSize = 100000;
		private const int DefaultCreationTimeout = 60000;
		public const int MaxCreationTimeout = Int32.MinValue;
		public const int InfiniteCreationTimeout = -1;

		public PoolableAttribute(PoolingType pooling, bool constructable, int minPoolSize, int preferedPoolSize, int maxPoolSize)
		{
			m_poolingType = pooling;
			m_constructable = constructable;
			m_minPoolSize = minPoolSize;
			m_preferedPoolSize = preferedPoolSize;
			m_maxPoolSize = maxPoolSize;
			// Set before CheckState, which reads it.
			m_creationTimeout = DefaultCreationTimeout;
			CheckState();
		}

		public PoolingType Pooling
		{
			get
			{
				return m_poolingType;
			}

			set
			{
				m_poolingType = value;
				CheckState();
			}
		}

		public bool Constructable
		{
			get
			{
				return m_constructable;
			}

			set
			{
				m_constructable = value;
				CheckState();
			}
		}

		public int MinPoolSize
		{
			get
			{
				return m_minPoolSize;
			}

			set
			{
				m_minPoolSize = value;
				CheckState();
			}
		}

		public int MaxPoolSize
		{
			get
			{
				return m_maxPoolSize;
			}

			set
			{
				m_maxPoolSize = value;
				CheckState();
			}
		}

		public int PreferedPoolSize
		{
			get
			{
				return m_preferedPoolSize;
			}

			set
			{
				m_preferedPoolSize = value;
				CheckState();	
			}
		}

		public int CreationTimeout
		{
			get
			{
				return m_creationTimeout;
			}

			set
			{
				m_creationTimeout = value;
				CheckState();
			}
		}
		
		/// <summary>
		/// Runs after every change, so adjust bounds in an order that keeps min &lt;= prefered
		/// &lt;= max at each step, e.g. raise MaxPoolSize before MinPoolSize. Timeouts below -1
		/// become -1.
		/// </summary>
		private void CheckState()
		{
			if (m_minPoolSize <= m_preferedPoolSize &&
				m_minPoolSize <= m_maxPoolSize &&
				m_preferedPoolSize <= m_maxPoolSize)
			{
				if (m_creationTimeout < InfiniteCreationTimeout)
					m_creationTimeout = InfiniteCreationTimeout;
			} 
			
			else 
			{
				throw new ArgumentException("The condition min <= prefered <= max pool size was not met");
			}
		}
	}
	
	/// <summary>
	/// Monitor.Exit throws unless the calling thread holds the lock, so each Lock needs its Unlock
	/// on the same thread.
	/// </summary>
	internal class SyncGuard
	{
		private object	m_target;			// target that we are locking/unlocking
		private bool	m_locked;			// saves the state of the current guard
		
		public SyncGuard(object target)
		{
			m_locked = false;	// target is not locked at this time
			if (target == null)
			{
				throw new ArgumentNullException("target");
			} 

			m_target = target;	// save the current target
		}

		// starts the lock operation on the target
		public void Lock()
		{
			Monitor.Enter(m_target);
			m_locked = true;
		}

		// unlocks the target
		public void Unlock()
		{
			Monitor.Exit(m_target);
			m_locked = false;
		}

		// used for detaching from the target
		public void RemoveLocks()
		{
			if (m_locked)
			{	
				Unlock();
			}
		}
	}
	
	public class ObjectPool 
	{
		private Type			m_type;						// the type of objects the pool will manage
		private	bool			m_canExhaust;				// determines if the pool can "die" when it's limit is reached or it will wait for a free object slot
		private SyncGuard		m_sync;						// synchronization of the object pool
		private bool			m_created;					// true if the pool is already created
		private Hashtable		m_pool;						// pool of all the objects that have been created by this instance
		private Stack			m_freeObjects;				// free objects in the pool
	
		private bool			m_canPoolType;				// true if the type the pool manages has the pooling attribute
	
		private object			m_configuration;			// the configuration of the pool

		private PoolingType		m_poolingType;				// contains the attributes of the type
		private bool			m_constructable;			
		private int				m_minSize;					
		private int				m_maxSize;
		private int				m_preferedSize;
		private int				m_creationTimeout;

		static private int		DefaultGrowSize = 16;		// default grow size of the pool

		public ObjectPool(Type type)
		{
			m_type = type;
			m_canExhaust = true;
			m_created = false;
			m_pool = null;
			m_freeObjects = null;
			m_canPoolType = false;

			// A null type fails here too, as IsAssignableFrom returns false for null.
			if (!typeof(IPoolableObject).IsAssignableFrom(m_type))
			{
				throw new ArgumentException("The type should derive from IPoolableObject", "type");
			}

			// The guard locks the pool instance itself, so outside code locking this pool shares
			// the same monitor.
			m_sync = new SyncGuard(this);

			ObtainTypeInformation();
		}

		public ObjectPool CreatePool()
		{
			return CreatePool(null, true);
		}

		public ObjectPool CreatePool(object configuration)
		{
			return CreatePool(configuration, true);
		}

		public ObjectPool CreatePool(bool canExhaust)
		{
			return CreatePool(null, canExhaust);
		}

		public ObjectPool CreatePool(object configuration, bool canExhaust)
		{
			Trace("CreatePool: Creating pool");

			if (m_created)
			{
				throw new InvalidOperationException("Pool has been already created");
			}

			m_sync.Lock();

			m_canExhaust = canExhaust;
			// Stored before Grow so the first objects are constructed with it.
			m_configuration = configuration;
			m_pool = new Hashtable(m_preferedSize);
			m_freeObjects = new Stack(m_preferedSize);
			m_created = true;

			m_sync.Unlock();

			// For a type without PoolableAttribute the minimum is 0 and nothing is made.
			Grow(m_minSize);
			
			// Returning the pool allows chaining such as CreatePool().Draw().
			return this;
		}

		public void DestroyPool()
		{
			Trace("DestroyPool: Destroying pool");

			if (!m_created)
			{
				throw new InvalidOperationException("Pool cannot be destroyed, becuase it has not been created");
			}

			m_sync.Lock();

			// Every object made, drawn or free, gets Deactivate then Destroy. Objects already
			// returned get Deactivate a second time.
			foreach (IPoolableObject poolableObject in m_pool.Values)
			{
				poolableObject.Deactivate();
				poolableObject.Destroy();
			}

			m_pool.Clear();
			m_freeObjects.Clear();
			// The pool can be created again. Until then Draw and Return throw.
			m_created = false;
	
			m_sync.Unlock();
		}

		public IPoolableObject Draw()
		{
			Trace("Draw: Drawing object");

			if (!m_created)
			{
				throw new InvalidOperationException("Pool has not been created");
			}

			// if the pooltype does not derive from IPoolableObject
			// the object should be simply created and returned to the user 
			// without any intervention from the pooling
			if (!m_canPoolType)
			{
				Trace("Draw: Type not poolable, creating it");
				// Such objects are not activated and not tracked, so every call makes a new one.
				return CreatePoolableObject();
			}

			// first attempt at finding a free object
			// if this one fails, we should try growing the pool
			IPoolableObject freeObject = InternalDraw();
		
			if (freeObject != null)
			{
				Trace("Draw: Object activated and used from the pool");
				return freeObject;
			}

			Trace("Draw: No free objects, trying to grow");
		
			//second and last attempt, to grow the pool
			if (Grow(-1))
			{
				return InternalDraw();
			}

			if (m_canExhaust)
			{
				throw new InvalidOperationException("Pool exhausted!");
			}

			Trace("Draw: Waiting for free object to return in the pool");

			// pool cannot exhaust, wait until a free object is returned to the current
			// instance of the pool
			do
			{
				// this operation will wait until in the pool available
				// object appears in the pool
				freeObject = InternalDraw();
				// Yields the rest of the time slice so a returning thread can run. The loop ends
				// only when an object comes back.
				Thread.Sleep(0);
				
			} while (freeObject == null);

			Trace("Wait finished. At least one free object returned.");

			return freeObject;
	
		}

		public void Return (IPoolableObject @object)
		{
			Trace("Return: Returning object in the pool");
			if (!m_created)
			{
				throw new InvalidOperationException("Pool has not been created");
			}

			// if the type is not pooled, the instance will simplu go away, if it takes
			// too long time to live
			if (!m_canPoolType)
			{
				Trace ("Return: Object not poolable, leaving GC do its work");
				return;
			}

			// A null object makes Hashtable.ContainsKey throw ArgumentNullException. The free
			// stack does not check for duplicates, so an object returned twice is pushed twice.
			if (!m_pool.ContainsKey(@object))
			{
				throw new InvalidOperationException("Object was not created by this object pool");
			}
		
			// Deactivated before it is pushed, so no other thread can draw it while still active.
			@object.Deactivate();
		
			m_sync.Lock();
			m_freeObjects.Push(@object);
			Trace("Return: Object deactivated and returned in the pool");
			m_sync.Unlock();
		}

		/// <summary>
		/// Calls are kept only where DEBUG is defined at the call, and the #define at the top of
		/// this file makes that every build.
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		private void Trace(string message)
		{
			Trace(message, null);
		}

		[System.Diagnostics.Conditional("DEBUG")]
		private void Trace(string format, Object arg1)
		{
			// Write Console informaion :)
			if (arg1 == null)
			{
				Console.WriteLine(format);
			} else 
			{
				Console.WriteLine(format, arg1);
			}
		}
		
		// reads the pooling attirbutes from the type the current instance
		// is managing
		private void ObtainTypeInformation()
		{
			Trace("ObtainTypeInformation: Obtaining type information");
			m_sync.Lock();
		
			// Inherit true lets a subclass use its base's attribute. With AllowMultiple false, one
			// on the subclass takes its place. Only the exact PoolableAttribute type counts, and
			// with none the sizes stay 0.
			foreach (Attribute a in m_type.GetCustomAttributes(true))
			{
				if (a.GetType() == typeof(PoolableAttribute))
				{
					m_canPoolType = true;			// the type can be pooled
					var poolableAttribute = (PoolableAttribute)a;
					m_constructable = poolableAttribute.Constructable;	// save the constructable
					m_poolingType = poolableAttribute.Pooling;			// save the pooling type
					m_minSize = poolableAttribute.MinPoolSize;			// minimal pool size
					m_preferedSize = poolableAttribute.PreferedPoolSize;	// prefered pool size
					m_maxSize = poolableAttribute.MaxPoolSize;				// maximal pool size
					m_creationTimeout = poolableAttribute.CreationTimeout;	// creation timeout
					break;
				}
			}

			m_sync.Unlock();
		}
		
		// draw a free object from the pool, if there's one available
		// otherwise, return null
		// in case there are free objects one of the objects is poped and returned
		// it it also called .Activate on the activated object
		private IPoolableObject InternalDraw()
		{
			m_sync.Lock();
			if (m_freeObjects.Count > 0)
			{
				var poolableObject = (IPoolableObject)m_freeObjects.Pop();
				m_sync.Unlock();
				// Runs after Unlock. The popped object belongs to this caller alone, and a slow
				// Activate does not hold up other threads.
				poolableObject.Activate();
				Trace ("InternalDraw: Free object found and activated");
				return poolableObject;
			}
			m_sync.Unlock();
			Trace ("InternalDraw: Could not find a free object");
			return null;
		}

		// grows the pool with the predefined grow factor
		private bool Grow(int objectCount)
		{
			Trace("Grow: Attempting to grow");
			m_sync.Lock();

			// Draw passes -1. CreatePool passes the minimum directly, which the attribute already
			// keeps <= max.
			if (objectCount == -1)
			{
				// calculate how many objects should be added to the pool
				objectCount = Math.Min(m_maxSize - m_pool.Count, DefaultGrowSize);
			}
		
			if (objectCount <= 0)
			{
				Trace("Grow: Pool exhausted. Can't grow pool");
				m_sync.Unlock();
				return false;
			}

			Trace("Grow: Creating and constructing {0} objects", objectCount);

			// Objects are made under the lock, so a slow Create holds up every Draw and Return
			// until the batch is done.
			for (int i = objectCount; i > 0; i--)
			{
				IPoolableObject poolableObject = CreatePoolableObject();
			
				// pool the obejct
				m_pool.Add(poolableObject, poolableObject);
			
				// add and "return" the object to the pool
				m_freeObjects.Push (poolableObject);
	
			}

			m_sync.Unlock();
			Trace("Grow: Grown successfully");
			return true;
		}

		// create a new instance of the IPoolableObject
		private IPoolableObject CreatePoolableObject()
		{
			// Activator.CreateInstance needs a public parameterless constructor on the type.
			IPoolableObject poolableObject = (IPoolableObject)Activator.CreateInstance(m_type);
	
			// Construct gets the configuration given to CreatePool, and Create always runs after
			// it.
			if (m_constructable)
				poolableObject.Construct(m_configuration);	// construct the object with its own constructor
		
			poolableObject.Create();	// construct the object with the pooling constructor

			return poolableObject;
		}

	}
}
