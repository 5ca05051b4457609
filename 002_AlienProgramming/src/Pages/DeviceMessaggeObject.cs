/*
 * Wraps a device message string in an object whose ToString yields that exact string.
 */
using AlienCommonResources;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace AlienProgramming.Pages
{
    public class DeviceMessaggeObject
    {
        public string message { get; set; }

        public DeviceMessaggeObject(string message)
        {
            this.message = message;
        }

        public override string ToString()
        {
            // Returns null when the constructor was given null.
            return message;
        }
    }
}
