/// <summary>
/// A contract for a cell that can be switched between selected and unselected.
/// </summary>
public interface SelectableCell
{
    void setSelected(bool selected);
}
