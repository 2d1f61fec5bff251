// Replacement of the UnityScript runtime (Boo.Lang.Runtime and UnityScript.Lang) that the scripts
// compiled from UnityScript call: late-bound reads, writes, calls and operators through reflection
// on public members, instance and static.
using System;
using System.Reflection;

namespace Boo.Lang.Runtime {

public static class RuntimeServices {
    const BindingFlags PublicMembers = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

    internal static MemberInfo Member(object target, string name) {
        MemberInfo[] found = target.GetType().GetMember(name, MemberTypes.Field | MemberTypes.Property, PublicMembers);
        if (found.Length == 0) throw new MissingMemberException(target.GetType().Name, name);
        return found[0];
    }

    public static object SetProperty(object target, string name, object value) {
        MemberInfo member = Member(target, name);
        FieldInfo field = member as FieldInfo;
        if (field != null) {
            field.SetValue(target, Convert.ChangeType(value, field.FieldType));
        } else {
            PropertyInfo property = (PropertyInfo)member;
            property.SetValue(target, Convert.ChangeType(value, property.PropertyType));
        }
        return value;
    }

    public static object InvokeBinaryOperator(string operatorName, object lhs, object rhs) {
        // Only op_GreaterThan is handled, compared as doubles; any other operator throws here,
        // unlike the Boo runtime.
        if (operatorName == "op_GreaterThan") return Convert.ToDouble(lhs) > Convert.ToDouble(rhs);
        throw new MissingMethodException(operatorName);
    }

    // Numbers are equal by value, whatever their types; anything else by Equals.
    public static bool EqualityOperator(object lhs, object rhs) {
        if (lhs is ValueType && rhs is ValueType) return Convert.ToDouble(lhs) == Convert.ToDouble(rhs);
        return object.Equals(lhs, rhs);
    }

    public static bool ToBool(object value) { return value is bool ? (bool)value : value != null; }
}

}

namespace UnityScript.Lang {

public static class UnityRuntimeServices {
    public static object GetProperty(object target, string name) {
        MemberInfo member = Boo.Lang.Runtime.RuntimeServices.Member(target, name);
        FieldInfo field = member as FieldInfo;
        return field != null ? field.GetValue(target) : ((PropertyInfo)member).GetValue(target);
    }

    public static object Invoke(object target, string name, object[] args, Type scriptBaseType) {
        foreach (MethodInfo method in target.GetType().GetMethods()) {
            // Takes the first method that matches the name and the argument count, ignoring
            // argument types, where the UnityScript runtime resolves overloads by type.
            if (method.Name == name && method.GetParameters().Length == args.Length) return method.Invoke(target, args);
        }
        throw new MissingMethodException(target.GetType().Name, name);
    }
}

}
