/*
 * Tests drive the pool's lifecycle through subclasses of the poolable base that count each hook
 * the pool calls on them. Counted records every instance it creates in a shared static list, and
 * the test class constructor empties that list so each test starts from zero. The tests cover the
 * initial fill, growth and exhaustion, returning and redrawing, blocking draws, teardown, types
 * without the attribute, and rejected setups.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DotNet.ObjectPooling;
using Xunit;

// counts the calls the pool makes on it; every created instance is kept in Created
[Poolable(PoolingType.NormalPooling, true, 2, 2, 20)]
public class Counted : BasePoolableObject
{
	/// <summary>
	/// Static, so it is shared by all pools and tests; only the test class constructor resets it.
	/// </summary>
	static public List<Counted> Created = new List<Counted>();
	public int m_constructed, m_activated, m_deactivated, m_destroyed;

	public override void Construct(object configuration) { base.Construct(configuration); m_constructed++; }
	public override void Create() { Created.Add(this); }
	public override void Activate() { m_activated++; }
	public override void Deactivate() { m_deactivated++; }
	public override void Destroy() { m_destroyed++; }
}

[Poolable(PoolingType.NormalPooling, false, 1, 1, 1)]
public class SingleSlot : Counted
{
}

public class Plain : BasePoolableObject
{
}

public class ObjectPoolTests
{
	public ObjectPoolTests()
	{
		// xUnit builds a new test class instance for each test, so this clear runs before every
		// test.
		Counted.Created.Clear();
	}

	[Fact]
	public void CreatePoolCreatesMinPoolSizeAndConstructsOnlyConstructable()
	{
		var pool = new ObjectPool(typeof(Counted)).CreatePool("config");
		Assert.Equal(2, Counted.Created.Count);
		var drawn = (Counted)pool.Draw();
		Assert.Equal("config", drawn.Configuration);
		Assert.Equal(1, drawn.m_constructed);
		Assert.Throws<InvalidOperationException>(() => pool.CreatePool());

		// SingleSlot passes false where Counted passes true, and the test expects no Construct
		// call and no stored configuration.
		var single = (SingleSlot)new ObjectPool(typeof(SingleSlot)).CreatePool("config").Draw();
		Assert.Equal(0, single.m_constructed);
		Assert.Null(single.Configuration);
	}

	[Fact]
	public void DrawGrowsBySixteenThenToMaxThenExhausts()
	{
		var pool = new ObjectPool(typeof(Counted));
		Assert.Throws<InvalidOperationException>(() => pool.Draw());
		pool.CreatePool();
		pool.Draw();
		pool.Draw();
		pool.Draw();
		// CreatePool leaves two objects; the first two draws use them, and the third grows the
		// pool by 16, giving 18.
		Assert.Equal(18, Counted.Created.Count);
		for (var index = 0; index < 17; index++)
			pool.Draw();
		// Of these 17 draws, 15 use the remaining objects and the last two grow the pool only up
		// to its cap of 20.
		Assert.Equal(20, Counted.Created.Count);
		var ex = Assert.Throws<InvalidOperationException>(() => pool.Draw());
		Assert.Equal("Pool exhausted!", ex.Message);
	}

	[Fact]
	public void ReturnDeactivatesAndNextDrawReactivatesIt()
	{
		var pool = new ObjectPool(typeof(Counted)).CreatePool();
		var drawn = (Counted)pool.Draw();
		pool.Return(drawn);
		Assert.Equal(1, drawn.m_deactivated);
		Assert.Same(drawn, pool.Draw());
		// Once at the first draw and once at the redraw.
		Assert.Equal(2, drawn.m_activated);
		Assert.Throws<InvalidOperationException>(() => pool.Return(new Counted()));
	}

	[Fact]
	public void DrawWaitsForAnotherThreadsReturnWhenPoolCannotExhaust()
	{
		var pool = new ObjectPool(typeof(SingleSlot)).CreatePool(false);
		var held = pool.Draw();
		var holder = new Thread(() => { Thread.Sleep(200); pool.Return(held); });
		holder.Start();
		// With a single slot, this draw blocks until the holder thread returns the object after
		// about 200 ms.
		Assert.Same(held, pool.Draw());
		holder.Join();
	}

	[Fact]
	public void DestroyPoolDeactivatesAndDestroysEveryObject()
	{
		var pool = new ObjectPool(typeof(Counted)).CreatePool();
		pool.Draw();
		pool.Draw();
		pool.Draw();
		pool.DestroyPool();
		Assert.Equal(18, Counted.Created.Count);
		// Every created object, drawn or not, counts one deactivation and one destruction.
		Assert.All(Counted.Created, created => Assert.Equal((1, 1), (created.m_deactivated, created.m_destroyed)));
		Assert.Throws<InvalidOperationException>(() => pool.Draw());
	}

	[Fact]
	public void TypeWithoutPoolableIsCreatedEachDrawAndReturnedWithoutError()
	{
		var pool = new ObjectPool(typeof(Plain)).CreatePool();
		var first = pool.Draw();
		Assert.NotSame(first, pool.Draw());
		pool.Return(first);
	}

	[Fact]
	public void PoolAndAttributeRefuseInvalidSetup()
	{
		Assert.Throws<ArgumentException>(() => new ObjectPool(typeof(string)));
		Assert.Throws<ArgumentException>(() => new PoolableAttribute(PoolingType.NormalPooling, false, 3, 2, 5));
		var attribute = new PoolableAttribute(PoolingType.NormalPooling, false, 1, 1, 1) { CreationTimeout = -5 };
		// A negative timeout is stored as -1.
		Assert.Equal(-1, attribute.CreationTimeout);
	}
}
