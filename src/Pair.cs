/*
 * Generic mutable pair with public fields plus object-typed accessors that cast on set, so
 * assigning a value of the wrong type throws InvalidCastException.
 */
using System;
using System.Reflection;

public class Pair<T1, T2> {
    public T1 one;
    public T2 two;

    public Pair(T1 o, T2 t) {
        this.one = o;
        this.two = t;
    }

    public Pair() {
        // Strings start empty. Other types use their public parameterless constructor through
        // reflection, or default when there is none, so an int gets 0.
        if(typeof(T1) == typeof(string))  {
            this.One = string.Empty;
        } else {
            ConstructorInfo c1 = GetConstructor(typeof(T1));
            this.one = c1 == null ? default(T1) : (T1)c1.Invoke(null);
        }
        if(typeof(T2) == typeof(string)) {
            this.Two = string.Empty;
        } else {
            ConstructorInfo c2 = GetConstructor(typeof(T2));
            this.two = c2 == null ? default(T2) : (T2)c2.Invoke(null);
        }
    }

    public object One {
        get { return one; }
        set { one = (T1)value; }
    }
    public object Two {
        get { return two; }
        set { two = (T2)value; }
    }

    //For string::format
    public override string ToString() {
        // Renders as |3 -> abc| when one is 3 and two is abc.
        return string.Format( "|{0} -> {1}|", one, two);
    }



    //Statics
    public static ConstructorInfo GetConstructor(Type first) {
        return first.GetConstructor(System.Type.EmptyTypes);
    }
}
