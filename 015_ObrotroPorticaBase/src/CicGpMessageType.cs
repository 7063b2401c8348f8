namespace Obrotro.Portica.Base
{
    /// <summary>
    /// These definitions are used by the CIC-GP LimitSitePolicyReader.
    /// The definitions between different classes may overlap the same value (they are the same) or they may have the same value, but mean different things in the different classes
    /// </summary>

    // 11264 + 0
    public struct ValueSizeReq: IIntValue { public int Value { get { return 0x00002C00 +  0; } } }
    // 11264 + 1
    public struct ValueSizeRsp: IIntValue { public int Value { get { return 0x00002C00 +  1; } } }
    // 11264 + 2
    public struct ValueTypeReq: IIntValue { public int Value { get { return 0x00002C00 +  2; } } }
    // 11264 + 3
    public struct ValueTypeRsp: IIntValue { public int Value { get { return 0x00002C00 +  3; } } }
    // 11264 + 4
    public struct BoolValueReq: IIntValue { public int Value { get { return 0x00002C00 +  4; } } }
    // 11264 + 5
    public struct BoolValueRsp: IIntValue { public int Value { get { return 0x00002C00 +  5; } } }
    // 11264 + 6
    public struct NumberValueReq: IIntValue { public int Value { get { return 0x00002C00 +  6; } } }
    // 11264 + 7
    public struct NumberValueRsp: IIntValue { public int Value { get { return 0x00002C00 +  7; } } }
    // 11264 + 8
    public struct StringValueReq: IIntValue { public int Value { get { return 0x00002C00 +  8; } } }
    // 11264 + 9
    public struct StringValueRsp: IIntValue { public int Value { get { return 0x00002C00 +  9; } } }
    // 11264 + 10
    public struct MultiStringValueReq: IIntValue { public int Value { get { return 0x00002C00 + 10; } } }
    // 11264 + 11
    public struct MultiStringValueRsp: IIntValue { public int Value { get { return 0x00002C00 + 11; } } }
    // 11264 + 12
    public struct ChildNamesReq: IIntValue { public int Value { get { return 0x00002C00 + 12; } } }
    // 11264 + 13
    public struct ChildNamesRsp: IIntValue { public int Value { get { return 0x00002C00 + 13; } } }
    // 11264 + 14
    public struct BinaryValueReq: IIntValue { public int Value { get { return 0x00002C00 + 14; } } }
    // 11264 + 15
    public struct BinaryValueRsp: IIntValue { public int Value { get { return 0x00002C00 + 15; } } }
    // 11264 + 16
    public struct PolicyStateReq: IIntValue { public int Value { get { return 0x00002C00 + 16; } } }
    // 11264 + 17
    public struct PolicyStateRsp: IIntValue { public int Value { get { return 0x00002C00 + 17; } } }
    // 11264 + 18
    public struct DynamicNumber64ValueReq : IIntValue { public int Value { get { return 0x00002C00 + 18; } } }
    // 11264 + 19
    public struct DynamicNumber64ValueRsp : IIntValue { public int Value { get { return 0x00002C00 + 19; } } }
}
