// Stand-in for Cysharp UniTask as the IL2CPP proxies show it: a task is a source and a token, the
// source "interface" is a class, delays tick in the player loop by scaled time, and
// AsyncUniTask<T> runs a state machine kept in its stateMachine field.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public enum UniTaskStatus { Pending, Succeeded, Faulted, Canceled }

    public class IUniTaskSource : Il2CppSystem.Object
    {
        UniTaskStatus status;
        Exception error;
        Action continuation;

        /// <summary>
        /// The token is ignored in this stub; real UniTask sources throw InvalidOperationException
        /// when it does not match.
        /// </summary>
        public UniTaskStatus GetStatus(short token) => status;
        public void GetResult(short token)
        {
            if (status == UniTaskStatus.Pending) throw new InvalidOperationException("Task is not completed.");
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(error);
        }
        public void OnCompleted(Action next)
        {
            if (status == UniTaskStatus.Pending) continuation += next; else next();
        }
        public bool TrySetResult() => Finish(UniTaskStatus.Succeeded, null);
        public bool TrySetException(Exception exception) =>
            Finish(exception is OperationCanceledException ? UniTaskStatus.Canceled : UniTaskStatus.Faulted, exception);
        bool Finish(UniTaskStatus result, Exception exception)
        {
            if (status != UniTaskStatus.Pending) return false;
            (status, error) = (result, exception);
            var next = continuation; continuation = null; next?.Invoke();
            return true;
        }
    }

    public readonly struct UniTask
    {
        public readonly IUniTaskSource source;
        public readonly short token;
        public UniTask(IUniTaskSource source, short token) { this.source = source; this.token = token; }
        public static implicit operator UniTask(IUniTaskSource source) => new(source, 0);

        public UniTaskStatus Status => source?.GetStatus(token) ?? UniTaskStatus.Succeeded;
        public Awaiter GetAwaiter() => new(this);

        /// <summary>Drops the task; a later fault is logged as an unobserved exception.</summary>
        public void Forget()
        {
            var task = this;
            task.GetAwaiter().OnCompleted(() =>
            {
                // A cancelled task is logged here too, whereas UniTask's Forget by default does
                // not report OperationCanceledException.
                try { task.GetAwaiter().GetResult(); }
                catch (Exception error) { Debug.LogException(new Il2CppSystem.Exception(error.ToString())); }
            });
        }

        /// <summary>Runs next once this task completes; a throw faults the returned task.</summary>
        public UniTask ContinueWith(Action next)
        {
            var result = new IUniTaskSource();
            var task = this;
            GetAwaiter().OnCompleted(() =>
            {
                try { task.GetAwaiter().GetResult(); next(); result.TrySetResult(); }
                catch (Exception error) { result.TrySetException(error); }
            });
            return result;
        }

        public static UniTask Delay(TimeSpan delay, Il2CppSystem.Threading.CancellationToken cancellationToken = default) =>
            PlayerLoop.Add(new DelayPromise { delayTimeSpan = (float)delay.TotalSeconds, cancellationToken = cancellationToken });

        public static UniTask DelayFrame(int frames) => PlayerLoop.Add(new DelayPromise { frames = frames });

        public readonly struct Awaiter : INotifyCompletion
        {
            public readonly UniTask task;
            public Awaiter(UniTask task) => this.task = task;
            public bool IsCompleted => task.Status != UniTaskStatus.Pending;
            public void GetResult() => task.source?.GetResult(task.token);
            public void OnCompleted(Action continuation)
            {
                if (task.source == null) continuation(); else task.source.OnCompleted(continuation);
            }
        }

        /// <summary>Completes once elapsed scaled time reaches delayTimeSpan, or after a frame count.</summary>
        public sealed class DelayPromise : IUniTaskSource
        {
            public float elapsed, delayTimeSpan;
            public int frames;
            public Il2CppSystem.Threading.CancellationToken cancellationToken;

            internal bool MoveNext()
            {
                if (cancellationToken.IsCancellationRequested) { TrySetException(new OperationCanceledException()); return false; }
                if (frames > 0) return --frames > 0 || !TrySetResult();
                if (elapsed >= delayTimeSpan) { TrySetResult(); return false; }
                elapsed += Time.deltaTime;
                return true;
            }
        }

        static class PlayerLoop
        {
            static readonly List<DelayPromise> running = new();
            static PlayerLoop() => Engine.AfterUpdate += () => { foreach (var promise in running.ToList()) if (!promise.MoveNext()) running.Remove(promise); };
            internal static UniTask Add(DelayPromise promise) { running.Add(promise); return promise; }
        }
    }
}

namespace Cysharp.Threading.Tasks.CompilerServices
{
    /// <summary>Runs a hand-written state machine; it reports its end through SetResult or SetException.</summary>
    public sealed class AsyncUniTask<TStateMachine> : IUniTaskSource where TStateMachine : IAsyncStateMachine
    {
        public TStateMachine stateMachine;
        public AsyncUniTask(TStateMachine stateMachine) { this.stateMachine = stateMachine; }
        public UniTask Run() { stateMachine.MoveNext(); return this; }
    }
}
