using System;

namespace AlienCommonResources.Events
{
    /// <summary>A new temperature reading of the device, in °C.</summary>
    public class TemperatureChanged : EventArgs
    {
        public float Temperature { get; }

        public TemperatureChanged(float temperature)
        {
            Temperature = temperature;
        }
    }
}
