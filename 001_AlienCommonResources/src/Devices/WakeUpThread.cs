/*
 * Starts a thread on construction that polls the device about every 500 ms until RequestStop is
 * called. While the seed key flag is set, each pass calls ServerExchangeWait; otherwise, when
 * WaitMessageToSW is set, it calls WaitMessageToSW and prints any exception. Separately, while
 * temperature is present, it reads the temperature once every 20 passes and raises the global
 * temperature event when the read succeeds. Other threads change its behaviour only through the
 * setters and public fields.
 */
using AlienCommonResources.Events;
using System;
using System.Threading;

namespace AlienCommonResources.Devices
{
    public class WakeUpThread
    {
        protected Boolean SeedKeyPresent;
        protected Boolean TemperaturePresent;
        public Boolean WaitMessageToSW;
        public UInt32 WaitMessageToSW_Message;
        protected Int32 Timeout = 0;

        /// <summary>
        /// volatile lets the loop see a stop request made on another thread.
        /// </summary>
        protected volatile Boolean StoppedThread = false;
        protected Thread WorkerThread = null;

        public WakeUpThread()
        {
            this.WorkerThread = new Thread(DoWork);
            this.WorkerThread.Start();
        }

        public void SetSeedKeyPresent(Boolean SeedKeyPres)
        {
            this.SeedKeyPresent = SeedKeyPres;
            // Resetting the counter restarts the 60-pass window, so each new exchange gets its
            // full time.
            this.Timeout = 0;
        }

        public void SetTemperaturePresent(Boolean TemperaturePres)
        {
            this.TemperaturePresent = TemperaturePres;
        }

        public void DoWork()
        {
            Int32 Count = 0;
            while (!this.StoppedThread)
            {
                if (this.SeedKeyPresent)
                {
                    this.Timeout++;
                    AlienGlobals.DeviceManager.device.ServerExchangeWait();
                    // Timeout restarts with each exchange, which clears itself after 60 passes,
                    // about 30 s plus call time.
                    if (this.Timeout == 60)
                        this.SeedKeyPresent = false;
                }

                else if (this.WaitMessageToSW)
                {
					try
					{
                        AlienGlobals.DeviceManager.device.WaitMessageToSW();
                    }
					catch (Exception ex)
					{
                        Console.WriteLine("Errore MSW: " + ex.Message, ex);
					}
                }

				if (this.TemperaturePresent)
				{
					// Count cycles from 0 to 19, so the read happens on passes 1, 21, 41 and so
					// on, about every 10 s plus call time.
					if (Count == 20)
						Count = 0;

                    if ((Count == 0) || (Count == 20))
                    {
						Single temperature = 0.0f;
                        if (AlienGlobals.DeviceManager.device.GetTemperature(ref temperature).ResultCodeIsCorrect())
                            AlienGlobals.FireTemperatureChanged(this, new TemperatureChanged(temperature));
                    }
					Count++;
				}
                Thread.Sleep(500);
            }

        }

        /// <summary>
        /// Join blocks until the current pass ends, which can take up to the 500 ms sleep plus any
        /// device call in progress.
        /// </summary>
        public void RequestStop()
        {
            this.StoppedThread = true;
            this.WorkerThread.Join();
        }
    }
}
