using System;

namespace Zaltavex.ExchangeMigratorLib.Utils
{
	/// <summary>
	/// Wrapper for objects.
	/// </summary>
	/// <typeparam name="T">Type of wrapped object</typeparam>
	public class SharedReference<T> : IDisposable
	{
		/// <summary>
		/// Gets wrapped instance
		/// </summary>
		public T Instance { get; }

		/// <summary>
		/// Creates new instance
		/// </summary>
		/// <param name="instance">Instance to wrap</param>
		/// <param name="disposeAction">Action to call when all references are disposed</param>
		public SharedReference(T instance, Action disposeAction)
		{
			Instance = instance;

			m_disposeAction = disposeAction;
			// The first reference starts the count at 1.
			m_counter = new Counter();
		}

		/// <summary>
		/// Creates reference to existing reference
		/// </summary>
		/// <param name="reference">Reference to create copy of</param>
		public SharedReference(SharedReference<T> reference)
		{
			Instance = reference.Instance;
			// All copies share one counter, so the dispose action runs once, when the last
			// reference is disposed.
			m_counter = reference.m_counter;
			m_disposeAction = reference.m_disposeAction;
			m_counter.Count++;
		}

		public void Dispose()
		{
			// Each Dispose call decrements once. A second call on the same reference lowers the
			// shared count again.
			m_counter.Count--;

			if (m_counter.Count == 0)
			{
				m_disposeAction();
			}
		}

		private class Counter
		{
			public int Count { get; set; } = 1;
		}
		private Counter m_counter;
		private Action m_disposeAction;
	}
}
