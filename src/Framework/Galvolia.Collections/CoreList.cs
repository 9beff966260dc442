using System.Collections.ObjectModel;

namespace Galvolia.Collections;

/// <summary>
/// An observable list that can also remove a range, one notification per item.
/// </summary>
public class CoreList<T> : ObservableCollection<T>
{
    public void RemoveRange(int index, int count)
    {
        for (int i = 0; i < count; i++)
            RemoveAt(index);
    }
}
