using System;

namespace QualeTra.Interfaces
{
    // The phone's soft keyboard (implemented by the platform head).
    public interface IKeyboardEvents
    {
        event EventHandler OnKeyboardAppeared;
    }
}
