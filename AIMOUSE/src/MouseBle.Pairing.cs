/*
 * Stops the BLE device search and opens the mouse it found. The watcher is torn down first, then
 * pair_service connects by id_mouse and hands off to getService.
 */
using Windows.Devices.Bluetooth;

namespace AIMOUSE
{
    public partial class MouseBle
    {
        private void StopBleDeviceWatcher()
        {
            if (deviceWatcher != null)
            {
                // Every handler is unhooked before Stop, so DeviceWatcher_Stopped and any late
                // Added or Updated event cannot fire on a watcher that is then set to null.
                deviceWatcher.Added -= DeviceWatcher_Added;
                deviceWatcher.Updated -= DeviceWatcher_Updated;
                deviceWatcher.Removed -= DeviceWatcher_Removed;
                deviceWatcher.EnumerationCompleted -= DeviceWatcher_EnumerationCompleted;
                deviceWatcher.Stopped -= DeviceWatcher_Stopped;
                deviceWatcher.Stop();
                deviceWatcher = null;
            }
        }

        /// <summary>
        /// Connects to the mouse the watcher found and goes on to its services.
        /// </summary>
        private async void pair_service()
        {
            ble_Device = await BluetoothLEDevice.FromIdAsync(id_mouse);
            ble_Device.ConnectionStatusChanged += CurrentDevice_ConnectionStatusChanged;
            getService();
        }
    }
}
