/*
 * Sends a heartbeat to each paired mobile server on every tick of a System.Timers timer and tracks
 * each server's liveness in ServerStatusCount. The ManualResetEvent handed to start acts as a
 * gate: each beat waits on it for up to THREADS_WAIT_TIMEOUT, resets it, and sets it again in
 * finally, so overlapping ticks and stopHeartBeat wait for a beat that is running. A failed or
 * skipped server has its count raised, and one whose count reaches MAX gets one more try. A new
 * server DNS in any reply rebuilds the persisted list once, after the loop.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Threading;


namespace iPrntRenderer
{
    public class HeartBeatTimer
    {
        private IRendererLog log = RendererLogManager.GetLogger(typeof(HeartBeatTimer));
        private ManualResetEvent HeartBeatThreadHelperWaithandle;
        /// <summary>
        /// This flag is read inside the gate, so clearing it stops the next beat even if a timer
        /// tick has already fired.
        /// </summary>
        private Boolean bIsEnabled= false;
		private System.Timers.Timer aTimer;
		
        /// <summary>
        /// HandleState must be a ManualResetEvent, or the cast throws. The first beat runs
        /// synchronously before the timer starts, so start blocks for one round.
        /// </summary>
        public void start(Object HandleState)
        {
            this.HeartBeatThreadHelperWaithandle = (ManualResetEvent)HandleState;
			// The interval is in milliseconds.
			this.aTimer = new System.Timers.Timer(Global.TimeConsts.HEARTBEAT_WAIT);

			// Hook up the Elapsed event for the timer. 
			this.aTimer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);
			this.bIsEnabled = true;
            SendHeartBeat();
            this.aTimer.Start();
        }

		/// <summary>
		/// Waiting on the gate after clearing the flag lets a beat that is in progress finish, for
		/// at most the timeout.
		/// </summary>
		public void stopHeartBeat()
		{
            if(this.aTimer != null)
			    this.aTimer.Stop();
            this.bIsEnabled = false;
            if(this.HeartBeatThreadHelperWaithandle != null)
                this.HeartBeatThreadHelperWaithandle.WaitOne(Global.TimeConsts.THREADS_WAIT_TIMEOUT);
		}

        /// <summary>
        /// No beat is sent right away; the next one comes after a full interval.
        /// </summary>
        public void resumeHeartBeat()
        {
            this.bIsEnabled = true;
            if(this.aTimer != null)
                this.aTimer.Start();
        }


		/// <summary>
		/// Elapsed is raised on a thread-pool thread, so ticks can overlap, and the gate in
		/// SendHeartBeat keeps them apart.
		/// </summary>
		private void _timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			SendHeartBeat();
		}

		public void SendHeartBeat()
		{
			try
			{
                // Before start has run there is no gate, and nothing is sent.
                if (this.HeartBeatThreadHelperWaithandle == null)
                {
                    return;
                }
                // If the wait times out, the beat goes ahead anyway.
                this.HeartBeatThreadHelperWaithandle.WaitOne(Global.TimeConsts.THREADS_WAIT_TIMEOUT);
                this.HeartBeatThreadHelperWaithandle.Reset();

                // The finally block sets the gate again on this and every other early return.
                if (this.bIsEnabled == false)
				{
					log.Debug("HeartBeatThreadFn : heatbeat is disabled now");
					return;
				}

				log.Debug("HeartBeatThreadFn : started");
				Renderer rendObj = Renderer.Instance;
				List<PairedMobileServer> servList = rendObj.PairedServers;
				if (servList.Count == 0)
				{
					log.Debug("HeartBeatThreadFn : No server. exiting");
					return;
				}
				Boolean bIsServerDNSChanged = false;
				for (int i = 0; i < servList.Count; i++)
				{
					// Example: a count equal to MAX is set back to MIN, which passes the next
					// test, so the server gets one heartbeat. If that fails, the count becomes MIN
					// + 1 and the server is skipped again on later ticks.
					if(servList[i].ServerStatusCount == Global.MobileServerStatusConst.MAX_INCATIVE_SERV_COUNT)
					{
						servList[i].ServerStatusCount = Global.MobileServerStatusConst.MIN_INCATIVE_SERV_COUNT;
						log.Warn("HeartBeatThreadFn : Renderer will check again once if the server [{0}] is active ",servList[i].ServerDNS);
					}
					if (servList[i].ServerStatusCount <= Global.MobileServerStatusConst.MIN_INCATIVE_SERV_COUNT)
					{
						log.Debug("HeartBeatThreadFn : Sending heartbeat to: " + servList[i].ServerMgmtIP);
						Rest restObj = new Rest(servList[i].ServerMgmtIP);
						ProxyRenderer inSecRegResp = new ProxyRenderer(false);
						if (!restObj.SendHeartbeat(servList[i], ref inSecRegResp))
						{
							servList[i].ServerStatusCount = servList[i].ServerStatusCount + 1;
						}
						else
						{
							// ServerDNS is replaced only when the reply carries a non-empty name
							// that differs from the stored one.
							if (!string.IsNullOrEmpty(inSecRegResp.serverDns))
							{
								if (!(servList[i].ServerDNS).Equals(inSecRegResp.serverDns))
								{
									servList[i].ServerDNS = inSecRegResp.serverDns;
									bIsServerDNSChanged = true;
									log.Debug("SendHeartbeat : [Response] Got new serverDns: " + inSecRegResp.serverDns);
								}
							}

							// Any successful heartbeat marks the server active again.
							servList[i].ServerStatusCount = Global.MobileServerStatusConst.ACTIVE_SERV_COUNT;
						}
					}
					else
					{
						// A skipped server still counts ticks, moving it toward MAX and its next
						// retry.
						servList[i].ServerStatusCount = servList[i].ServerStatusCount + 1;
						log.Warn("HeartBeatThreadFn: Skipped sending Heart beat to server [{0}] , as the server is inactive", servList[i].ServerDNS);
					}
					log.Debug("HeartBeatThreadFn : Server status is: " + servList[i].ServerStatusCount + " for server: " + servList[i].ServerDNS);
				}
				if (bIsServerDNSChanged)
				{
					log.Debug("HeartBeatThreadFn : Server details changed. Rebuilding persistence");
					// The list is rebuilt once per round, not once for each server that changed.
					rendObj.rebuildPersistentList();
				}
			}
			catch (Exception exHB)
			{
				log.Fatal("HeartBeatThreadFn : Exception occured while sending heartbeat. ");
				MyException.DumpException(exHB);
			}
			finally
			{
				if (this.HeartBeatThreadHelperWaithandle != null)
					this.HeartBeatThreadHelperWaithandle.Set();
			}
		}


    }
}
