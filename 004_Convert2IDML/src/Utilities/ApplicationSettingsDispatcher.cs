using System;
using Convert2IDML.Entities;

namespace Convert2IDML.Utilities
{
    /// <summary>
    /// Tells the owner of the settings that a dialog changed them; the event is raised
    /// synchronously on the calling thread.
    /// </summary>
    public class ApplicationSettingsDispatcher
    {
        public event EventHandler<xxCaldenixSE> ApplicationSettingsUpdateEvent;

        public void BroadcastApplicationSettingsUpdateEvent(xxCaldenixSE applicationSettings)
        {
            ApplicationSettingsUpdateEvent?.Invoke(this, applicationSettings);
        }
    }
}
