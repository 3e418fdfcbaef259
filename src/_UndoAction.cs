/*
 * Base class for undoable actions that can be saved to and loaded from a vis file. loadFromVis and
 * saveToVis record the action's position in the history before handing off to the subclass, so
 * getVisHistoryName can build entry names from that index.
 */
using UnityEngine;

public abstract class _UndoAction
{
    private int historyIndex;

    protected abstract void doLoadFromVis(VisFileReader vfr);

    protected abstract void doSaveToVis(VisFileWriter vfw);

    public abstract void undoAction(StateManager sm);

    public abstract void doAction(StateManager sm);

    public void loadFromVis(VisFileReader vfr, int actionIndex)
    {
        // The index is set before the subclass call, so any names built during that call use this
        // action's position.
        historyIndex = actionIndex;

        doLoadFromVis(vfr);
    }

    public void saveToVis(VisFileWriter vfw, int actionIndex)
    {
        historyIndex = actionIndex;

        doSaveToVis(vfw);
    }

    internal string getVisHistoryName()
    {
        return "History-" + historyIndex.ToString();
    }

    internal string getVisHistoryName(int argIndex, string tag)
    {
        // For example, with history index 3 and tag "pos", an argIndex of -1 gives "History-3,pos"
        // and an argIndex of 2 gives "History-3,2,pos".
        if (argIndex < 0) return "History-" + historyIndex.ToString() + "," + tag;
        return "History-" + historyIndex.ToString() + "," + argIndex.ToString() + "," + tag;
    }
}
