using UnityEngine;
using Context;

namespace UI
{
    /// <summary>
    /// Screen base for choosing, replacing or removing each jaw model; subclasses implement every
    /// tap handler.
    /// </summary>
    public abstract class StlJawLoadable : MonoBehaviour
    {
        // Select As Model
        public abstract void selectLowerJawTapped();

        public abstract void selectUpperJawTapped();

        // Update/Change Files From FilePicker
        public abstract void changeLowerJawTapped();

        public abstract void changeUpperJawTapped();

        // Get rid of the model currently loaded, keeping the screen open
        public abstract void deleteLowerJawTapped();

        public abstract void deleteUpperJawTapped();
    }
}
