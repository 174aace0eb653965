/*
 * Maps a pair of numeric types to the IL conversion opcodes that turn a value of one into the
 * other. The table is keyed first by destination type and then by source type. A Conversion wraps
 * zero or more opcodes. Its implicit operators let a single opcode or an opcode array be written
 * directly as a table value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;

namespace AssemblyUpdater.Steps
{

	class IntegralTypeConversions
	{
		internal class Conversion
		{
			public Conversion(params OpCode[] opcodes)
				=> OpCodes = opcodes;

			public static implicit operator Conversion(OpCode opcode)
			{
				return new Conversion(opcode);
			}

			public static implicit operator Conversion(OpCode[] opcodes)
			{
				return new Conversion(opcodes);
			}

			public IEnumerable<OpCode> OpCodes { get; private set; }

			/// <summary>
			/// Empty opcode list, for pairs where the value on the evaluation stack needs no
			/// conversion instruction.
			/// </summary>
			public static Conversion NotRequired = new Conversion(new OpCode[] {});
		}

		/// <summary>
		/// Example: conversions[long][int] is Conv_I8, so an int is sign-extended to long. Unsigned
		/// sources such as uint use Conv_U8 instead and are zero-extended.
		/// </summary>
		static IDictionary<Type, IDictionary<Type, Conversion>> conversions = new Dictionary<Type, IDictionary<Type, Conversion>>()
		{
			{ typeof(sbyte), new Dictionary<Type, Conversion>
					{
						{ typeof(byte),   OpCodes.Conv_I1 },
					}
			},

			{ typeof(short), new Dictionary<Type, Conversion>
					{
						{ typeof(sbyte),  Conversion.NotRequired },
						{ typeof(byte),   Conversion.NotRequired },
					}
			},

			{ typeof(int), new Dictionary<Type, Conversion>
					{
						{ typeof(sbyte),  Conversion.NotRequired },
						{ typeof(short),  Conversion.NotRequired },
						{ typeof(byte),   Conversion.NotRequired },
						{ typeof(ushort), Conversion.NotRequired },
					}
			},

			{ typeof(long), new Dictionary<Type, Conversion>
					{
						{ typeof(sbyte),  OpCodes.Conv_I8 },
						{ typeof(short),  OpCodes.Conv_I8 },
						{ typeof(int),    OpCodes.Conv_I8 },
						{ typeof(byte),   OpCodes.Conv_U8 },
						{ typeof(ushort), OpCodes.Conv_U8 },
						{ typeof(uint),   OpCodes.Conv_U8 },
					}
			},

			{ typeof(float), new Dictionary<Type, Conversion>
					{
						{ typeof(sbyte),  OpCodes.Conv_R4 },
						{ typeof(short),  OpCodes.Conv_R4 },
						{ typeof(int),    OpCodes.Conv_R4 },
						{ typeof(long),   OpCodes.Conv_R4 },
						{ typeof(byte),   OpCodes.Conv_R4 },
						{ typeof(ushort), OpCodes.Conv_R4 },
						{ typeof(uint),   new [] { OpCodes.Conv_R_Un, OpCodes.Conv_R4 } },
						{ typeof(ulong),  new [] { OpCodes.Conv_R_Un, OpCodes.Conv_R4 } },
					}
			},

			{ typeof(double), new Dictionary<Type, Conversion>
					{
						{ typeof(sbyte),  OpCodes.Conv_R8 },
						{ typeof(short),  OpCodes.Conv_R8 },
						{ typeof(int),    OpCodes.Conv_R8 },
						{ typeof(long),   OpCodes.Conv_R8 },
						{ typeof(byte),   OpCodes.Conv_R8 },
						{ typeof(ushort), OpCodes.Conv_R8 },
						{ typeof(uint),   new [] { OpCodes.Conv_R_Un, OpCodes.Conv_R8 } },
						{ typeof(ulong),  new [] { OpCodes.Conv_R_Un, OpCodes.Conv_R8 } },
					}
			},

			{ typeof(byte), new Dictionary<Type, Conversion>
					{
						{ typeof(sbyte),    OpCodes.Conv_U1 },
					}
			},

			{ typeof(ushort), new Dictionary<Type, Conversion>
					{
						{ typeof(sbyte),  OpCodes.Conv_U2 },
						{ typeof(byte),   Conversion.NotRequired },
					}
			},

			{ typeof(uint), new Dictionary<Type, Conversion>
					{
						{ typeof(sbyte),  Conversion.NotRequired },
						{ typeof(short),  Conversion.NotRequired },
						{ typeof(byte),   Conversion.NotRequired },
						{ typeof(ushort), Conversion.NotRequired },
					}
			},

			{ typeof(ulong), new Dictionary<Type, Conversion>
					{
						{ typeof(sbyte),  OpCodes.Conv_I8 },
						{ typeof(short),  OpCodes.Conv_I8 },
						{ typeof(int),    OpCodes.Conv_I8 },
						{ typeof(byte),   OpCodes.Conv_U8 },
						{ typeof(ushort), OpCodes.Conv_U8 },
						{ typeof(uint),   OpCodes.Conv_U8 },
					}
			},

		};

		/// <summary>
		/// Returns null when both types are equal. Otherwise it returns the opcodes stored for
		/// destination to and source from, and throws for any pair not in the table.
		/// </summary>
		public static IEnumerable<OpCode> MapConversion(Type from, Type to)
		{
			if (from == to) return null;

			// Example: from uint to float yields Conv_R_Un then Conv_R4, so the value is read as
			// unsigned before it becomes a float32.
			if (conversions.ContainsKey(to) && conversions[to].ContainsKey(from))
				return conversions[to][from].OpCodes;

			// Narrowing pairs such as long to int have no entry and end here.
			throw new System.InvalidOperationException(string.Format("No valid conversion available from type {0} to {1}", from.Name, to.Name));
		}
	}
}
