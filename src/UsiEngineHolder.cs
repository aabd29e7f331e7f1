/*
 * Keeps one active engine and one engine being set up, and lets callers wait for setup to finish.
 * StartInit disposes the current engine, connects the new one, resets waitEvent and sends it
 * toward UsiOk; the callback hands the result to SetEngine, which stores it, sets waitEvent and
 * raises EngineChanged. Create is a blocking alternative that returns a ready engine or throws.
 */
using System;
using System.Threading;

using Ragnarok;

namespace WhaleLibrary.Usi
{
	public sealed class UsiEngineChangedEventArgs : EventArgs
	{
		public UsiEngineChangedEventArgs(UsiEngine engine, Exception ex)
		{
			this.Engine = engine;
			this.Exception = ex;
		}


		public UsiEngine Engine { get; private set; }
		public Exception Exception { get; private set; }
	}

	public sealed class UsiEngineHolder : Ragnarok.ObjectModel.NotifyObject
	{
		private UsiEngine engine;
		private UsiEngine creatingEngine;

		/// <summary>
		/// Starts set, so WaitEngine returns at once before any setup has begun.
		/// </summary>
		private readonly ManualResetEventSlim waitEvent = new ManualResetEventSlim(true);


		/// <summary>
		/// Blocks for up to engineData.StateChangeTimeout; on a failed transition the engine is
		/// disposed and the error thrown inside an AggregateException.
		/// </summary>
		public static UsiEngine Create(UsiEngineData engineData, string logName)
		{
			if (engineData == null)
				throw new ArgumentNullException("engineData");

			var engine = UsiEngineCreator.Create(engineData);
			engine.LogName = logName;
			engine.Connect();

			Exception error = null;
			var ev = new ManualResetEventSlim();

			engine.GoState(UsiEngineState.UsiOk, (_, e) =>
			{
				if (e.Exception != null)
				{
					engine.Dispose();
					engine = null;
				}

				error = e.Exception;
				ev.Set();
			});

			if (!ev.Wait(engineData.StateChangeTimeout))
				throw new TimeoutException("思考エンジンの初期化がタイムアウトしました。");

			if (error != null)
				throw new AggregateException(error);

			return engine;
		}


		public event EventHandler<UsiEngineChangedEventArgs> EngineChanged;


		public UsiEngine GetEngine(bool isWait)
		{
			if (isWait)
				WaitEngine();

			using (LazyLock())
			{
				return engine;
			}
		}

		/// <summary>
		/// Disposes any previous engine before storing the new one, and always releases waiters.
		/// </summary>
		private void SetEngine(UsiEngine engine, Exception ex, bool callEvent)
		{
			using (LazyLock())
			{
				if (this.engine != null)
				{
					this.engine.Dispose();
					this.engine = null;
				}

				this.engine = engine;
				this.creatingEngine = null;
				this.waitEvent.Set();
			}

			if (callEvent)
				EngineChanged.SafeRaiseEvent(this, new UsiEngineChangedEventArgs(engine, ex));
		}


		public void Disconnect()
		{
			DisconnectCreatingEngine();
			SetEngine(null, null, false);
		}

		private void DisconnectCreatingEngine()
		{
			if (this.creatingEngine != null)
			{
				this.creatingEngine.Disconnect(true);
				this.creatingEngine = null;
			}
		}



		public void StartCreate(UsiEngineData engineData, string logName)
		{
			if (engineData == null)
				throw new ArgumentNullException("engineData");

			UsiEngine engine = null;

			try
			{
				engine = UsiEngineCreator.Create(engineData);
				engine.LogName = logName;
			}
			catch (Exception ex)
			{
				ex.ThrowIfFatal();
				Log.ErrorException(ex, engineData.Name + ": エンジンの作成に失敗しました。");
				SetEngine(null, ex, true);
				return;
			}

			StartInit(engine);
		}


		public void StartInit(UsiEngine engine)
		{
			if (engine == null)
				throw new ArgumentNullException("engine");

			try
			{
				using (LazyLock())
				{
					if (this.engine != null)
					{
						this.engine.Dispose();
						this.engine = null;
					}

					DisconnectCreatingEngine();
					this.creatingEngine = engine;

					this.creatingEngine.Connect();
					this.waitEvent.Reset();

					// An ObjectDisposedException comes from a Disconnect failing the pending
					// callback, so no event is raised; on other errors DisconnectCreatingEngine
					// nulls creatingEngine first, so SetEngine stores null.
					this.creatingEngine.GoState(UsiEngineState.UsiOk, (_, e) =>
					{
						bool callEvent = true;

						if (e.Exception != null)
						{
							if (e.Exception is ObjectDisposedException)
								callEvent = false;
							else
								DisconnectCreatingEngine();
						}

						SetEngine(this.creatingEngine, e.Exception, callEvent);
					});
				}
			}
			catch (Exception ex)
			{
				ex.ThrowIfFatal();
				Log.ErrorException(ex, engine.Name + ": エンジンの作成に失敗しました。");

				DisconnectCreatingEngine();
				SetEngine(null, ex, true);
			}
		}

		/// <summary>
		/// Waits 30 seconds, shows an error dialog on the UI thread if setup hasn't finished, then
		/// reports whether an engine is held.
		/// </summary>
		public bool WaitEngine()
		{
			if (!this.waitEvent.Wait(TimeSpan.FromSeconds(30)))
				Ragnarok.Forms.FormsUtil.UIProcess(
					() => Ragnarok.Forms.DialogUtil.ShowError("思考エンジンが初期化されずにデッドロックしています。"),
					false);

			return (this.engine != null);
		}
	}
}
