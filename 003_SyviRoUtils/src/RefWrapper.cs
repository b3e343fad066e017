/*
 * Lets a lambda read and change variables passed by ref, which a lambda cannot capture directly.
 * Call copies each ref argument into a new wrapper object and runs the action on that wrapper. It
 * then copies the wrapper's fields back into the caller's variables. The non-generic RefWrapper
 * class only forwards to the generic classes for one to four items, so the number of ref arguments
 * chooses the wrapper type.
 */
namespace SyviRo.Utils;

public static class RefWrapper
{
    public static void Call<T>(Action<RefWrapper<T>> action, ref T refItem)
    {
        RefWrapper<T>.Call(action, ref refItem);
    }

    public static void Call<T1, T2>(Action<RefWrapper<T1, T2>> action, ref T1 refItem1, ref T2 refItem2)
    {
        RefWrapper<T1, T2>.Call(action, ref refItem1, ref refItem2);
    }

    public static void Call<T1, T2, T3>(Action<RefWrapper<T1, T2, T3>> action, ref T1 refItem1, ref T2 refItem2, ref T3 refItem3)
    {
        RefWrapper<T1, T2, T3>.Call(action, ref refItem1, ref refItem2, ref refItem3);
    }

    public static void Call<T1, T2, T3, T4>(Action<RefWrapper<T1, T2, T3, T4>> action, ref T1 refItem1, ref T2 refItem2, ref T3 refItem3, ref T4 refItem4)
    {
        RefWrapper<T1, T2, T3, T4>.Call(action, ref refItem1, ref refItem2, ref refItem3, ref refItem4);
    }
}

public class RefWrapper<T>(T refItem)
{
    /// <summary>
    /// This is a public field, not a property, so the action can assign it directly.
    /// </summary>
    public T RefItem = refItem;
    public static void Call(Action<RefWrapper<T>> action, ref T refItem)
    {
        RefWrapper<T> referencer = new(refItem);
        // The action works only on the wrapper's copy of the value.
        action(referencer);
        // The value is written back only after the action returns. If the action throws, the
        // caller's variable keeps its old value. Changes the action makes to the wrapper after
        // this point are not seen by the caller.
        refItem = referencer.RefItem;
    }
}

public class RefWrapper<T1, T2>(T1 refItem1, T2 refItem2)
{
    public T1 RefItem1 = refItem1;
    public T2 RefItem2 = refItem2;
    public static void Call(Action<RefWrapper<T1, T2>> action, ref T1 refItem1, ref T2 refItem2)
    {
        RefWrapper<T1, T2> referencer = new(refItem1, refItem2);
        action(referencer);
        // Fields are copied back in order, so if the same variable is passed for both refs,
        // RefItem2 wins.
        refItem1 = referencer.RefItem1;
        refItem2 = referencer.RefItem2;
    }
}

public class RefWrapper<T1, T2, T3>(T1 refItem1, T2 refItem2, T3 refItem3)
{
    public T1 RefItem1 = refItem1;
    public T2 RefItem2 = refItem2;
    public T3 RefItem3 = refItem3;
    public static void Call(Action<RefWrapper<T1, T2, T3>> action, ref T1 refItem1, ref T2 refItem2, ref T3 refItem3)
    {
        RefWrapper<T1, T2, T3> referencer = new(refItem1, refItem2, refItem3);
        action(referencer);
        refItem1 = referencer.RefItem1;
        refItem2 = referencer.RefItem2;
        refItem3 = referencer.RefItem3;
    }
}

public class RefWrapper<T1, T2, T3, T4>(T1 refItem1, T2 refItem2, T3 refItem3, T4 refItem4)
{
    public T1 RefItem1 = refItem1;
    public T2 RefItem2 = refItem2;
    public T3 RefItem3 = refItem3;
    public T4 RefItem4 = refItem4;
    public static void Call(Action<RefWrapper<T1, T2, T3, T4>> action, ref T1 refItem1, ref T2 refItem2, ref T3 refItem3, ref T4 refItem4)
    {
        RefWrapper<T1, T2, T3, T4> referencer = new(refItem1, refItem2, refItem3, refItem4);
        action(referencer);
        refItem1 = referencer.RefItem1;
        refItem2 = referencer.RefItem2;
        refItem3 = referencer.RefItem3;
        refItem4 = referencer.RefItem4;
    }
}
