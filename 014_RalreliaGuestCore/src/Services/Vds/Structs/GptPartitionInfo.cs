/*
 * Explicit layout of a GPT partition entry: the type GUID at byte 0, the partition GUID at 16,
 * attributes at 32, and then 36 name characters from byte 40. The name is spread over 36 separate
 * char fields rather than an array, so the whole entry is plain fields at fixed offsets. The last
 * character sits at 110, so the entry spans 112 bytes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Enums;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    [StructLayout(LayoutKind.Explicit)]
    public struct GptPartitionInfo
    {
        /// <summary>
        /// Each Guid takes 16 bytes, which is why Id starts at 16.
        /// </summary>
        [FieldOffset(0)] public Guid Type;
        [FieldOffset(16)] public Guid Id;
        /// <summary>
        /// Eight bytes, 32 through 39, are left for Attributes before the name begins.
        /// </summary>
        [FieldOffset(32)] public GptPartitionAttributes Attributes;
        /// <summary>
        /// Each name character takes 2 bytes, so NameN sits at 40 + 2N; for example, Name35 is at
        /// 110.
        /// </summary>
        [FieldOffset(40)] public char Name0;
        [FieldOffset(42)] public char Name1;
        [FieldOffset(44)] public char Name2;
        [FieldOffset(46)] public char Name3;
        [FieldOffset(48)] public char Name4;
        [FieldOffset(50)] public char Name5;
        [FieldOffset(52)] public char Name6;
        [FieldOffset(54)] public char Name7;
        [FieldOffset(56)] public char Name8;
        [FieldOffset(58)] public char Name9;
        [FieldOffset(60)] public char Name10;
        [FieldOffset(62)] public char Name11;
        [FieldOffset(64)] public char Name12;
        [FieldOffset(66)] public char Name13;
        [FieldOffset(68)] public char Name14;
        [FieldOffset(70)] public char Name15;
        [FieldOffset(72)] public char Name16;
        [FieldOffset(74)] public char Name17;
        [FieldOffset(76)] public char Name18;
        [FieldOffset(78)] public char Name19;
        [FieldOffset(80)] public char Name20;
        [FieldOffset(82)] public char Name21;
        [FieldOffset(84)] public char Name22;
        [FieldOffset(86)] public char Name23;
        [FieldOffset(88)] public char Name24;
        [FieldOffset(90)] public char Name25;
        [FieldOffset(92)] public char Name26;
        [FieldOffset(94)] public char Name27;
        [FieldOffset(96)] public char Name28;
        [FieldOffset(98)] public char Name29;
        [FieldOffset(100)] public char Name30;
        [FieldOffset(102)] public char Name31;
        [FieldOffset(104)] public char Name32;
        [FieldOffset(106)] public char Name33;
        [FieldOffset(108)] public char Name34;
        [FieldOffset(110)] public char Name35;
    }
}
