/*
 * Classifies Cecil opcodes into the families used when matching IL patterns: field, local,
 * argument, element and indirect loads, stores, constants and comparisons. Each predicate has an
 * OpCode overload that forwards to the Code overload, so callers can test either an instruction's
 * OpCode or its Code value. Local and argument predicates are split into Indexed forms, whose slot
 * is fixed by the opcode itself, and Specified forms, whose slot is an operand; the general
 * predicate ORs the two. ToOpCode goes the other way, turning a bool into the constant-load opcode
 * that pushes it.
 */
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Extensions
{
    public static class OpCodeExtensions
    {
        /// <summary>
        /// OpCode overloads only read opCode.Code, so their result depends on the code value alone.
        /// </summary>
        public static bool IsLoadField(this OpCode opCode)
        {
            return opCode.Code.IsLoadField();
        }

        /// <summary>
        /// True for instance and static field reads, including the address loads ldflda and
        /// ldsflda, so a match may push a field's address rather than its value.
        /// </summary>
        public static bool IsLoadField(this Code code)
        {
            return code.IsLoadFieldInstance() || code.IsLoadFieldStatic();
        }

        public static bool IsLoadFieldInstance(this OpCode opCode)
        {
            return opCode.Code.IsLoadFieldInstance();
        }

        public static bool IsLoadFieldInstance(this Code code)
        {
            switch (code)
            {
                case Code.Ldfld:
                case Code.Ldflda:
                    return true;

                default:
                    return false;
            }
        }

        public static bool IsLoadFieldStatic(this OpCode opCode)
        {
            return opCode.Code.IsLoadFieldStatic();
        }

        /// <summary>
        /// Static counterparts of the instance field loads: ldsfld and its address form ldsflda.
        /// </summary>
        public static bool IsLoadFieldStatic(this Code code)
        {
            switch (code)
            {
                case Code.Ldsfld:
                case Code.Ldsflda:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsLoadConstant(this OpCode opCode)
        {
            return opCode.Code.IsLoadConstant();
        }

        /// <summary>
        /// Covers every int32 constant form, ldc.i8, both float loads and ldstr; ldnull is not
        /// counted as a constant.
        /// </summary>
        public static bool IsLoadConstant(this Code code)
        {
            switch (code)
            {
                case Code.Ldc_I4_M1:
                case Code.Ldc_I4_0:
                case Code.Ldc_I4_1:
                case Code.Ldc_I4_2:
                case Code.Ldc_I4_3:
                case Code.Ldc_I4_4:
                case Code.Ldc_I4_5:
                case Code.Ldc_I4_6:
                case Code.Ldc_I4_7:
                case Code.Ldc_I4_8:
                case Code.Ldc_I4_S:
                case Code.Ldc_I4:

                // The 64-bit and float constants follow, each a single opcode with its value as
                // operand.
                case Code.Ldc_I8:

                case Code.Ldc_R4:

                case Code.Ldc_R8:

                // ldstr pushes a string reference, yet it is grouped with the numeric constants
                // here.
                case Code.Ldstr:

                    return true;

                default:
                    return false;
            }
        }

        public static bool IsStoreField(this OpCode opCode)
        {
            return opCode.Code.IsStoreField();
        }

        /// <summary>
        /// Only stfld and stsfld match; store-through-address opcodes such as stind are not
        /// counted.
        /// </summary>
        public static bool IsStoreField(this Code code)
        {
            return code == Code.Stfld || code == Code.Stsfld;
        }

        public static bool IsLoadLocal(this OpCode opCode)
        {
            return opCode.Code.IsLoadLocal();
        }

        /// <summary>
        /// ldloc.0 through ldloc.3 and the operand forms ldloc, ldloc.s, ldloca and ldloca.s all
        /// match, so taking a local's address also counts as a load.
        /// </summary>
        public static bool IsLoadLocal(this Code code)
        {
            return code.IsLoadLocalIndexed() || code.IsLoadLocalSpecified();
        }

        /// <summary>
        /// These four carry no operand; the slot number is part of the opcode, so ldloc.2 reads
        /// local 2.
        /// </summary>
        public static bool IsLoadLocalIndexed(this Code code)
        {	switch (code)
            {
                case Code.Ldloc_0:
                case Code.Ldloc_1:
                case Code.Ldloc_2:
                case Code.Ldloc_3:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The operand of these forms names the local, so callers resolve it through the operand
        /// rather than the opcode.
        /// </summary>
        public static bool IsLoadLocalSpecified(this Code code)
        {
			switch (code)
            {
				case Code.Ldloc:
				case Code.Ldloc_S:
				case Code.Ldloca:
				case Code.Ldloca_S:
					return true;
			}
            return false;
        }

        public static bool IsStoreLocal(this OpCode opCode)
        {
            return opCode.Code.IsStoreLocal();
        }

        /// <summary>
        /// Mirrors IsLoadLocal for stores: stloc.0 to stloc.3, or stloc and stloc.s. Stores have no
        /// address form.
        /// </summary>
        public static bool IsStoreLocal(this Code code)
        {
            return code.IsStoreLocalIndexed() || code.IsStoreLocalSpecified();
        }

        public static bool IsStoreLocalIndexed(this Code code)
        {
			switch (code)
            {
	        case Code.Stloc_0:
            case Code.Stloc_1:
            case Code.Stloc_2:
            case Code.Stloc_3:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsStoreLocalSpecified(this Code code)
        {
            switch (code)
            {
                case Code.Stloc:
                case Code.Stloc_S:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsLoadArg(this OpCode opCode)
        {
            return opCode.Code.IsLoadArg();
        }

        public static bool IsLoadArg(this Code code)
        {
            return code.IsLoadArgIndexed() || code.IsLoadArgSpecified();
        }

        /// <summary>
        /// ldarg.0 to ldarg.3 fix the slot in the opcode; in an instance method slot 0 is the this
        /// reference, so ldarg.0 loads this.
        /// </summary>
        public static bool IsLoadArgIndexed(this Code code)
        {
            switch (code)
            {
                case Code.Ldarg_0:
                case Code.Ldarg_1:
                case Code.Ldarg_2:
                case Code.Ldarg_3:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Includes ldarga and ldarga.s, which push an argument's address instead of its value.
        /// </summary>
        public static bool IsLoadArgSpecified(this Code code)
        {
            switch (code)
            {
			    case Code.Ldarg:
			    case Code.Ldarg_S:
			    case Code.Ldarga:
			    case Code.Ldarga_S:
					return true;
				default:
					return false;
            }
        }

        public static bool IsStoreArg(this OpCode opCode)
        {
            return opCode.Code.IsStoreArg();
        }

        /// <summary>
        /// CIL has no short fixed-slot store for arguments, so starg and starg.s are the only
        /// matches.
        /// </summary>
        public static bool IsStoreArg(this Code code)
        {
            switch (code)
            {
                case Code.Starg:
                case Code.Starg_S:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsLdcInt32(this OpCode opCode)
        {
            return opCode.Code.IsLdcInt32();
        }

        /// <summary>
        /// The same int32 constant set as IsLoadConstant, without ldc.i8, the floats and ldstr.
        /// ldc.i4.m1 pushes -1, and ldc.i4.0 to ldc.i4.8 push 0 to 8.
        /// </summary>
        public static bool IsLdcInt32(this Code code)
        {
            switch (code)
            {
                case Code.Ldc_I4_M1:
                case Code.Ldc_I4_0:
                case Code.Ldc_I4_1:
                case Code.Ldc_I4_2:
                case Code.Ldc_I4_3:
                case Code.Ldc_I4_4:
                case Code.Ldc_I4_5:
                case Code.Ldc_I4_6:
                case Code.Ldc_I4_7:
                case Code.Ldc_I4_8:
                case Code.Ldc_I4_S:
                case Code.Ldc_I4:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsLdcInt64(this OpCode opCode)
        {
            return opCode.Code.IsLdcInt64();
        }

        public static bool IsLdcInt64(this Code code)
        {
            return code == Code.Ldc_I8;
        }

        public static bool IsLdcFloat32(this OpCode opCode)
        {
            return opCode.Code.IsLdcFloat32();
        }

        public static bool IsLdcFloat32(this Code code)
        {
            return code == Code.Ldc_R4;
        }

        public static bool IsLdcFloat64(this OpCode opCode)
        {
            return opCode.Code.IsLdcFloat64();
        }

        public static bool IsLdcFloat64(this Code code)
        {
            return code == Code.Ldc_R8;
        }

        public static bool IsLdStr(this OpCode opCode)
        {
            return opCode.Code.IsLdStr();
        }

        public static bool IsLdStr(this Code code)
        {
            return code == Code.Ldstr;
        }

        public static bool IsCompare(this OpCode opCode)
        {
            return opCode.Code.IsCompare();
        }

        /// <summary>
        /// The five comparisons push an int32 of 1 or 0 onto the stack; conditional branches such
        /// as beq are not included.
        /// </summary>
        public static bool IsCompare(this Code code)
        {
            switch (code)
            {
                case Code.Ceq:
                case Code.Cgt:
                case Code.Cgt_Un:
                case Code.Clt:
                case Code.Clt_Un:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsStoreElement(this OpCode opCode)
        {
            return opCode.Code.IsStoreElement();
        }

        /// <summary>
        /// Typed stelem variants plus stelem.any, which takes its element type from its operand.
        /// </summary>
        public static bool IsStoreElement(this Code code)
        {
            switch (code)
            {
                case Code.Stelem_I:
                case Code.Stelem_I1:
                case Code.Stelem_I2:
                case Code.Stelem_I4:
                case Code.Stelem_I8:
                case Code.Stelem_R4:
                case Code.Stelem_R8:
                case Code.Stelem_Ref:
                case Code.Stelem_Any:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsLoadElement(this OpCode opCode)
        {
            return opCode.Code.IsLoadElement();
        }

        /// <summary>
        /// Includes the unsigned forms ldelem.u1, u2 and u4; ldelema, which pushes an element's
        /// address, is not matched.
        /// </summary>
        public static bool IsLoadElement(this Code code)
        {
            switch (code)
            {
                case Code.Ldelem_I:
                case Code.Ldelem_I1:
                case Code.Ldelem_I2:
                case Code.Ldelem_I4:
                case Code.Ldelem_I8:
                case Code.Ldelem_U1:
                case Code.Ldelem_U2:
                case Code.Ldelem_U4:
                case Code.Ldelem_R4:
                case Code.Ldelem_R8:
                case Code.Ldelem_Ref:
                case Code.Ldelem_Any:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsLoadIndirect(this OpCode opCode)
        {
            return opCode.Code.IsLoadIndirect();
        }

        /// <summary>
        /// Matches the ldind family, each reading a value of the named size through an address
        /// popped from the stack; ldobj is not included.
        /// </summary>
        public static bool IsLoadIndirect(this Code code)
        {
            switch (code)
            {
                case Code.Ldind_I:
                case Code.Ldind_I1:
                case Code.Ldind_I2:
                case Code.Ldind_I4:
                case Code.Ldind_I8:
                case Code.Ldind_R4:
                case Code.Ldind_R8:
                case Code.Ldind_U1:
                case Code.Ldind_U2:
                case Code.Ldind_U4:
                case Code.Ldind_Ref:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// true maps to ldc.i4.1 and false to ldc.i4.0, since CIL represents a bool on the stack as
        /// an int32 1 or 0.
        /// </summary>
        public static OpCode ToOpCode(this bool value)
        {
            return value ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0;
        }
    }
}
