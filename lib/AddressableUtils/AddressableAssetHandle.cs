/*
 * Wraps Addressables operation handles in a non-generic class and a generic class. Each wrapper
 * carries an integer Id and passes status, result, progress and errors through from the wrapped
 * AsyncOperationHandle. Event subscribers receive the wrapper rather than the raw handle, and each
 * event keeps a CallbackMapping so the lambda attached to the handle can be found again and
 * detached. CastOf and ToTypeless create new wrappers that share the Id and the same underlying
 * operation. Both classes pass IEnumerator through, so a coroutine can yield on a wrapper until
 * the load finishes.
 */
using System.Collections;
using System;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.AddressableAssets;

namespace AddressableUtils {
    public class AddressableAssetHandle: IAddressableAssetHandle, IEnumerator {
        
        /// <summary>
        /// Set by the creator, and the factory numbers from 1. Copies made by CastOf or ToTypeless
        /// keep the same value, so the Id identifies the operation rather than one wrapper object.
        /// </summary>
        public int Id { get; }
        protected readonly AsyncOperationHandle internalHandle;
        
        public object Asset => internalHandle.Result;
        public bool IsDone => internalHandle.IsDone;
        public AsyncOperationStatus Status => internalHandle.Status;
        public float PercentComplete => internalHandle.PercentComplete;
        public Exception OperationException => internalHandle.OperationException;

        /// <summary>
        /// Maps each subscriber delegate to the lambda attached to the wrapped handle, because
        /// detaching must pass that identical lambda to the handle's event and not the subscriber
        /// itself.
        /// </summary>
        private readonly CallbackMapping<IAddressableAssetHandle, AsyncOperationHandle> completedCallbackMapping =
            new CallbackMapping<IAddressableAssetHandle, AsyncOperationHandle>();

        public event Action<IAddressableAssetHandle> Completed {
            add {
                // The converter builds a lambda that ignores the raw handle argument and passes
                // this wrapper, so subscribers get the same Id and members they subscribed on.
                internalHandle.Completed += completedCallbackMapping.Add(value, act => obj => act(this));
            }
            remove {
                // Looks up the lambda stored at add time; removing a delegate that was never added
                // throws KeyNotFoundException from the dictionary lookup.
                internalHandle.Completed -= completedCallbackMapping.Remove(value);
            }
        }

        private readonly CallbackMapping<IAddressableAssetHandle, AsyncOperationHandle> destroyedCallbackMapping =
            new CallbackMapping<IAddressableAssetHandle, AsyncOperationHandle>();

        public event Action<IAddressableAssetHandle> Destroyed {
            add {
                internalHandle.Destroyed += destroyedCallbackMapping.Add(value, act => obj => act(this));
            }
            remove {
                internalHandle.Destroyed -= destroyedCallbackMapping.Remove(value);
            }
        }

        public AddressableAssetHandle(int id, AsyncOperationHandle handle) {
            this.Id = id;
            internalHandle = handle;
        }

        public bool IsValid() {
            return internalHandle.IsValid();
        }

        /// <summary>
        /// When the wrapped handle does not report valid, the Addressables call is skipped, so
        /// releasing an invalid handle does nothing.
        /// </summary>
        public virtual void Release() {
            if (internalHandle.IsValid())
                Addressables.Release(internalHandle);
        }

        public virtual IAddressableAssetHandle<TObject> CastOf<TObject>() {
            // Convert gives a typed view of the same operation, so no new load starts; releasing
            // either wrapper releases that one operation.
            return new AddressableAssetHandle<TObject>(Id, internalHandle.Convert<TObject>());
        }

        // 非同期待機用
        object IEnumerator.Current => ((IEnumerator)internalHandle).Current;
        /// <summary>
        /// Passing through to the handle's own enumerator lets a Unity coroutine yield on this
        /// wrapper and resume once the operation is done.
        /// </summary>
        bool IEnumerator.MoveNext() => ((IEnumerator)internalHandle).MoveNext();
        void IEnumerator.Reset() => ((IEnumerator)internalHandle).Reset();
    }

    public class AddressableAssetHandle<TObject>: IAddressableAssetHandle<TObject>, IEnumerator {

        public int Id { get; }
        protected readonly AsyncOperationHandle<TObject> internalHandle;

        public TObject Asset => internalHandle.Result;
        public bool IsDone => internalHandle.IsDone;
        public AsyncOperationStatus Status => internalHandle.Status;
        public float PercentComplete => internalHandle.PercentComplete;
        public Exception OperationException => internalHandle.OperationException;

        private readonly CallbackMapping<IAddressableAssetHandle, AsyncOperationHandle> completedTypelessCallbackMapping =
            new CallbackMapping<IAddressableAssetHandle, AsyncOperationHandle>();
        /// <summary>
        /// Lets code that holds a typed wrapper subscribe with a non-generic callback. Each firing
        /// calls ToTypeless, so the callback receives a newly created wrapper with the same Id, not
        /// this instance.
        /// </summary>
        public event Action<IAddressableAssetHandle> CompletedTypeless {
            add {
                internalHandle.CompletedTypeless += completedTypelessCallbackMapping.Add(value, act => obj => act(ToTypeless()));
            }
            remove {
                internalHandle.CompletedTypeless -= completedTypelessCallbackMapping.Remove(value);
            }
        }

        private readonly CallbackMapping<IAddressableAssetHandle<TObject>, AsyncOperationHandle<TObject>> completedCallbackMapping =
            new CallbackMapping<IAddressableAssetHandle<TObject>, AsyncOperationHandle<TObject>>();
        public event Action<IAddressableAssetHandle<TObject>> Completed {
            add {
                internalHandle.Completed += completedCallbackMapping.Add(value, act => obj => act(this));
            }
            remove {
                internalHandle.Completed -= completedCallbackMapping.Remove(value);
            }
        }

        /// <summary>
        /// Destroyed on a typed handle still passes an untyped AsyncOperationHandle, which is why
        /// this mapping's target type is untyped.
        /// </summary>
        private readonly CallbackMapping<IAddressableAssetHandle<TObject>, AsyncOperationHandle> destroyedCallbackMapping =
            new CallbackMapping<IAddressableAssetHandle<TObject>, AsyncOperationHandle>();
        public event Action<IAddressableAssetHandle<TObject>> Destroyed {
            add {
                internalHandle.Destroyed += destroyedCallbackMapping.Add(value, act => obj => act(this));
            }
            remove {
                internalHandle.Destroyed -= destroyedCallbackMapping.Remove(value);
            }
        }

        public AddressableAssetHandle(int id, AsyncOperationHandle<TObject> handle) {
            this.Id = id;
            internalHandle = handle;
        }

        public bool IsValid() {
            return internalHandle.IsValid();
        }

        public virtual void Release() {
            if (internalHandle.IsValid())
                Addressables.Release(internalHandle);
        }

        public IAddressableAssetHandle ToTypeless() {
            return new AddressableAssetHandle(Id, internalHandle);
        }

        // 非同期待機用
        object IEnumerator.Current => ((IEnumerator)internalHandle).Current;
        bool IEnumerator.MoveNext() => ((IEnumerator)internalHandle).MoveNext();
        void IEnumerator.Reset() => ((IEnumerator)internalHandle).Reset();
    }
}
