#pragma warning disable

// ReSharper disable All

namespace System.Runtime.CompilerServices {
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Event | global::System.AttributeTargets.Field | global::System.AttributeTargets.GenericParameter | global::System.AttributeTargets.Parameter | global::System.AttributeTargets.Property | global::System.AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableAttribute : global::System.Attribute {
        /// <summary>
        /// One byte per entry; the single-byte constructor wraps its argument in a one-element
        /// array, so readers always see an array.
        /// </summary>
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte x) {
            this.NullableFlags = new byte[] {
                x
            }
;
        }

        /// <summary>
        /// Keeps the caller's array reference as is, so later changes to that array show through
        /// this field.
        /// </summary>
        public NullableAttribute(byte[] x) {
            this.NullableFlags = x;
        }
    }
}

namespace System.Runtime.CompilerServices {
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Delegate | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Method | global::System.AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableContextAttribute : global::System.Attribute {
        public readonly byte Flag;

        public NullableContextAttribute(byte x) {
            this.Flag = x;
        }
    }
}

namespace System.Runtime.CompilerServices {
    /// <summary>
    /// Carries no data, so only whether it is applied matters.
    /// </summary>
    internal sealed class IsReadOnlyAttribute : global::System.Attribute {
        public IsReadOnlyAttribute() {
        }
    }
}

namespace Microsoft.CodeAnalysis {
    internal sealed class EmbeddedAttribute : global::System.Attribute {

    }
}
