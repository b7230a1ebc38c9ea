/*
 * Creates master-data asset loaders for one to seven container types and drives their loading from
 * an enumerator that a coroutine-style caller steps. Each loader is wrapped in a
 * SynchronizingObject through AssetLoaderUtility. The multi-type overloads add those wrappers as
 * children of one parent object, start it, and poll its running flag. While running, the
 * enumerator yields null or a default tuple, and its last element is the loader or the tuple of
 * loaders. The nested disposable class keeps its loader in a field so that Dispose can unload it.
 */
using AddressableUtils;
using AsyncOperationLoader;
using MasterConverter;
using System;
using System.Collections.Generic;

/// <summary>
/// Has only static methods and one nested class and no static fields, so calls share no state and
/// each call builds new loaders.
/// </summary>
public static class MasterAssetLoaderUtility
{
	// MasterAssetLoader<T> is both IAssetLoader<T> and IAssetLoader<IMasterContainer>, so the
	// calls below name T through this method.
	static SynchronizingObject ToSynchronizingObject<T>(this MasterAssetLoader<T> loader, Action<Exception> onFailed) where T : class, IMasterContainer<T>, new()
	{
		return AssetLoaderUtility.ToSynchronizingObject<T>(loader, onFailed);
	}

	/// <summary>
	/// Yields null once per step while the wrapper reports running, then yields the loader as the
	/// final element. A caller should step until MoveNext returns false and keep the last Current.
	/// The loader is yielded whether or not onFailed was invoked. It is not unloaded here, so the
	/// caller owns it.
	/// </summary>
	public static IEnumerator<IAssetLoader<T>> InstantiateAndLoadAsync<T>(Action<Exception> onFailed) where T : class, IMasterContainer<T>, new()
	{
		var loader = MasterAssetLoader<T>.Instantiate();
		// If Instantiate returns a MasterAssetLoader<T>, this call resolves to the private helper
		// above, which names T explicitly.
		var loaderSynchronizingObject = loader.ToSynchronizingObject(onFailed);

		loaderSynchronizingObject.Start();

		// Stepping this enumerator does not advance the load itself; it only reads running, so the
		// wrapper must be started first.
		while (loaderSynchronizingObject.running)
		{
			yield return null;
		}

		// Reached only once running is false. For example, a load still running at three checks
		// yields null three times and then the loader, four elements in all.
		yield return loader;
	}

	/// <summary>
	/// Runs the same steps as the single-type overload, but under one parent. The parent's
	/// constructor callback only calls Complete on itself. Both children are added before Start, so
	/// each is registered before the parent begins. Both wrappers get the same onFailed, so the
	/// handler receives the Exception but not which type failed.
	/// </summary>
	public static IEnumerator<(IAssetLoader<T1> t1, IAssetLoader<T2> t2)> InstantiateAndLoadAsync<T1, T2>(Action<Exception> onFailed)
		where T1 : class, IMasterContainer<T1>, new()
		where T2 : class, IMasterContainer<T2>, new()
	{
		var synchronizingObject = new SynchronizingObject(x => { x.Complete(); } );
		
		var t1Loader = MasterAssetLoader<T1>.Instantiate();
		var t1Synchronizing = t1Loader.ToSynchronizingObject(onFailed);

		var t2Loader = MasterAssetLoader<T2>.Instantiate();
		var t2Synchronizing = t2Loader.ToSynchronizingObject(onFailed);

		synchronizingObject.Add(t1Synchronizing, t2Synchronizing);
		synchronizingObject.Start();

		while (synchronizingObject.running)
		{
			// The default of this tuple has both fields null, so an in-progress element cannot be
			// told apart by comparing Current to null; read to the end instead.
			yield return default;
		}

		yield return (t1Loader, t2Loader);
	}

	/// <summary>
	/// Same pattern with a third loader and wrapper added to the parent before Start.
	/// </summary>
	public static IEnumerator<(IAssetLoader<T1> t1, IAssetLoader<T2> t2, IAssetLoader<T3> t3)> InstantiateAndLoadAsync<T1, T2, T3>(Action<Exception> onFailed)
		where T1 : class, IMasterContainer<T1>, new()
		where T2 : class, IMasterContainer<T2>, new()
		where T3 : class, IMasterContainer<T3>, new()
	{
		var synchronizingObject = new SynchronizingObject(x => { x.Complete(); } );
		
		var t1Loader = MasterAssetLoader<T1>.Instantiate();
		var t1Synchronizing = t1Loader.ToSynchronizingObject(onFailed);

		var t2Loader = MasterAssetLoader<T2>.Instantiate();
		var t2Synchronizing = t2Loader.ToSynchronizingObject(onFailed);

		var t3Loader = MasterAssetLoader<T3>.Instantiate();
		var t3Synchronizing = t3Loader.ToSynchronizingObject(onFailed);

		synchronizingObject.Add(t1Synchronizing, t2Synchronizing, t3Synchronizing);
		synchronizingObject.Start();

		while (synchronizingObject.running)
		{
			// Each in-progress element is a tuple of three nulls.
			yield return default;
		}

		yield return (t1Loader, t2Loader, t3Loader);
	}

	/// <summary>
	/// Same pattern for four types; the result tuple keeps T1 to T4 order, matching the Add order.
	/// </summary>
	public static IEnumerator<(IAssetLoader<T1> t1, IAssetLoader<T2> t2, IAssetLoader<T3> t3, IAssetLoader<T4> t4)> InstantiateAndLoadAsync<T1, T2, T3, T4>(Action<Exception> onFailed)
		where T1 : class, IMasterContainer<T1>, new()
		where T2 : class, IMasterContainer<T2>, new()
		where T3 : class, IMasterContainer<T3>, new()
		where T4 : class, IMasterContainer<T4>, new()
	{
		var synchronizingObject = new SynchronizingObject(x => { x.Complete(); } );
		
		var t1Loader = MasterAssetLoader<T1>.Instantiate();
		var t1Synchronizing = t1Loader.ToSynchronizingObject(onFailed);

		var t2Loader = MasterAssetLoader<T2>.Instantiate();
		var t2Synchronizing = t2Loader.ToSynchronizingObject(onFailed);

		var t3Loader = MasterAssetLoader<T3>.Instantiate();
		var t3Synchronizing = t3Loader.ToSynchronizingObject(onFailed);

		var t4Loader = MasterAssetLoader<T4>.Instantiate();
		var t4Synchronizing = t4Loader.ToSynchronizingObject(onFailed);

		synchronizingObject.Add(t1Synchronizing, t2Synchronizing, t3Synchronizing, t4Synchronizing);
		synchronizingObject.Start();

		while (synchronizingObject.running)
		{
			yield return default;
		}

		yield return (t1Loader, t2Loader, t3Loader, t4Loader);
	}

	/// <summary>
	/// Same pattern for five types; all five loaders are yielded even if one of them reported a
	/// failure through onFailed.
	/// </summary>
	public static IEnumerator<(IAssetLoader<T1> t1, IAssetLoader<T2> t2, IAssetLoader<T3> t3, IAssetLoader<T4> t4, IAssetLoader<T5> t5)> InstantiateAndLoadAsync<T1, T2, T3, T4, T5>(Action<Exception> onFailed)
		where T1 : class, IMasterContainer<T1>, new()
		where T2 : class, IMasterContainer<T2>, new()
		where T3 : class, IMasterContainer<T3>, new()
		where T4 : class, IMasterContainer<T4>, new()
		where T5 : class, IMasterContainer<T5>, new()
	{
		var synchronizingObject = new SynchronizingObject(x => { x.Complete(); } );
		
		var t1Loader = MasterAssetLoader<T1>.Instantiate();
		var t1Synchronizing = t1Loader.ToSynchronizingObject(onFailed);

		var t2Loader = MasterAssetLoader<T2>.Instantiate();
		var t2Synchronizing = t2Loader.ToSynchronizingObject(onFailed);

		var t3Loader = MasterAssetLoader<T3>.Instantiate();
		var t3Synchronizing = t3Loader.ToSynchronizingObject(onFailed);

		var t4Loader = MasterAssetLoader<T4>.Instantiate();
		var t4Synchronizing = t4Loader.ToSynchronizingObject(onFailed);

		var t5Loader = MasterAssetLoader<T5>.Instantiate();
		var t5Synchronizing = t5Loader.ToSynchronizingObject(onFailed);

		synchronizingObject.Add(t1Synchronizing, t2Synchronizing, t3Synchronizing, t4Synchronizing, t5Synchronizing);
		synchronizingObject.Start();

		while (synchronizingObject.running)
		{
			yield return default;
		}

		yield return (t1Loader, t2Loader, t3Loader, t4Loader, t5Loader);
	}

	/// <summary>
	/// Same pattern for six types; none of the loaders is unloaded here, so the caller must release
	/// all six.
	/// </summary>
	public static IEnumerator<(IAssetLoader<T1> t1, IAssetLoader<T2> t2, IAssetLoader<T3> t3, IAssetLoader<T4> t4, IAssetLoader<T5> t5, IAssetLoader<T6> t6)>
	InstantiateAndLoadAsync<T1, T2, T3, T4, T5, T6>(Action<Exception> onFailed)
		where T1 : class, IMasterContainer<T1>, new()
		where T2 : class, IMasterContainer<T2>, new()
		where T3 : class, IMasterContainer<T3>, new()
		where T4 : class, IMasterContainer<T4>, new()
		where T5 : class, IMasterContainer<T5>, new()
		where T6 : class, IMasterContainer<T6>, new()
	{
		var synchronizingObject = new SynchronizingObject(x => { x.Complete(); } );
		
		var t1Loader = MasterAssetLoader<T1>.Instantiate();
		var t1Synchronizing = t1Loader.ToSynchronizingObject(onFailed);

		var t2Loader = MasterAssetLoader<T2>.Instantiate();
		var t2Synchronizing = t2Loader.ToSynchronizingObject(onFailed);

		var t3Loader = MasterAssetLoader<T3>.Instantiate();
		var t3Synchronizing = t3Loader.ToSynchronizingObject(onFailed);

		var t4Loader = MasterAssetLoader<T4>.Instantiate();
		var t4Synchronizing = t4Loader.ToSynchronizingObject(onFailed);

		var t5Loader = MasterAssetLoader<T5>.Instantiate();
		var t5Synchronizing = t5Loader.ToSynchronizingObject(onFailed);

		var t6Loader = MasterAssetLoader<T6>.Instantiate();
		var t6Synchronizing = t6Loader.ToSynchronizingObject(onFailed);

		synchronizingObject.Add(t1Synchronizing, t2Synchronizing, t3Synchronizing, t4Synchronizing, t5Synchronizing, t6Synchronizing);
		synchronizingObject.Start();

		while (synchronizingObject.running)
		{
			yield return default;
		}

		yield return (t1Loader, t2Loader, t3Loader, t4Loader, t5Loader, t6Loader);
	}

	/// <summary>
	/// Same pattern for seven types, the largest count offered; more types need a new overload or
	/// nested calls.
	/// </summary>
	public static IEnumerator<(IAssetLoader<T1> t1, IAssetLoader<T2> t2, IAssetLoader<T3> t3, IAssetLoader<T4> t4, IAssetLoader<T5> t5, IAssetLoader<T6> t6, IAssetLoader<T7> t7)>
	InstantiateAndLoadAsync<T1, T2, T3, T4, T5, T6, T7>(Action<Exception> onFailed)
		where T1 : class, IMasterContainer<T1>, new()
		where T2 : class, IMasterContainer<T2>, new()
		where T3 : class, IMasterContainer<T3>, new()
		where T4 : class, IMasterContainer<T4>, new()
		where T5 : class, IMasterContainer<T5>, new()
		where T6 : class, IMasterContainer<T6>, new()
		where T7 : class, IMasterContainer<T7>, new()
	{
		var synchronizingObject = new SynchronizingObject(x => { x.Complete(); } );
		
		var t1Loader = MasterAssetLoader<T1>.Instantiate();
		var t1Synchronizing = t1Loader.ToSynchronizingObject(onFailed);

		var t2Loader = MasterAssetLoader<T2>.Instantiate();
		var t2Synchronizing = t2Loader.ToSynchronizingObject(onFailed);

		var t3Loader = MasterAssetLoader<T3>.Instantiate();
		var t3Synchronizing = t3Loader.ToSynchronizingObject(onFailed);

		var t4Loader = MasterAssetLoader<T4>.Instantiate();
		var t4Synchronizing = t4Loader.ToSynchronizingObject(onFailed);

		var t5Loader = MasterAssetLoader<T5>.Instantiate();
		var t5Synchronizing = t5Loader.ToSynchronizingObject(onFailed);

		var t6Loader = MasterAssetLoader<T6>.Instantiate();
		var t6Synchronizing = t6Loader.ToSynchronizingObject(onFailed);

		var t7Loader = MasterAssetLoader<T7>.Instantiate();
		var t7Synchronizing = t7Loader.ToSynchronizingObject(onFailed);

		synchronizingObject.Add(t1Synchronizing, t2Synchronizing, t3Synchronizing, t4Synchronizing, t5Synchronizing, t6Synchronizing, t7Synchronizing);
		synchronizingObject.Start();

		while (synchronizingObject.running)
		{
			yield return default;
		}

		yield return (t1Loader, t2Loader, t3Loader, t4Loader, t5Loader, t6Loader, t7Loader);
	}


	/// <summary>
	/// Keeps the loader it creates so that Dispose can release it through
	/// AssetLoaderUtility.SafeUnload, letting a using block tie the loader's lifetime to a scope.
	/// </summary>
	public class DisposableInstantiateAndLoadAsync<T> : IDisposable where T : class, IMasterContainer<T>, new()
	{
		/// <summary>
		/// Set by LoadAsync and passed by ref to SafeUnload in Dispose.
		/// </summary>
		IAssetLoader<T> m_loader;

		/// <summary>
		/// Follows the same yield sequence as the static single-type method: null while running,
		/// then the loader as the last element.
		/// </summary>
		public IEnumerator<IAssetLoader<T>> LoadAsync(Action<Exception> onFailed)
		{
			m_loader = MasterAssetLoader<T>.Instantiate();
			// Because m_loader is typed as IAssetLoader<T>, this call cannot bind to the private
			// MasterAssetLoader<T> helper; it uses an extension taking the interface.
			var loaderSynchronizingObject = m_loader.ToSynchronizingObject(onFailed);

			loaderSynchronizingObject.Start();

			while (loaderSynchronizingObject.running)
			{
				yield return null;
			}

			// The loader stays referenced by m_loader, so Dispose, not the caller, is responsible
			// for unloading it.
			yield return m_loader;
		}

		public void Dispose()
		{
			// Passed by ref so SafeUnload can change the field itself, not a local copy.
			AssetLoaderUtility.SafeUnload(ref m_loader);
		}
	}
}
