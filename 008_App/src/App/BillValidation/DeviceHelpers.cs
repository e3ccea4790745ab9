namespace App.BillValidation {
    using System;

    internal class DeviceHelpers {
        internal const int Code0 = 0;

        internal const int Code1 = 1;

        internal const int Code2 = 2;

        internal const int Code3 = 3;

        internal const int Code4 = 4;

        internal const int Code5 = 5;

        internal const int Code6 = 6;

        internal const int Code7 = 7;

        internal const int Code8 = 8;

        internal const int Code9 = 9;


        internal const short ShortCode1 = 1;

        internal const short ShortCode2 = 2;

        internal const short ShortCode3 = 3;

        internal const short ShortCode4 = 4;

        internal const short ShortCode5 = 5;

        internal const short ShortCode6 = 6;

        internal const short ShortCode7 = 7;

        internal const short ShortCode8 = 8;

        internal const short ShortCode9 = 9;

        internal const short ShortCode10 = 10;

        internal const short ShortCode11 = 11;

        internal const short ShortCode12 = 12;

        internal static short CoinUnitId = 1;

        internal static short NoteUnitId = 2;


        internal static int ToInt32(byte[] buffer, int offset) {
            return BitConverter.ToInt32(buffer, offset);
        }

        internal static short ToInt16(byte[] buffer, int offset) {
            return BitConverter.ToInt16(buffer, offset);
        }

        internal static byte[] GetCharBytes(char value) {
            return BitConverter.GetBytes(value);
        }

        internal static byte[] GetShortBytes(short value) {
            return BitConverter.GetBytes(value);
        }

        internal static byte[] GetIntBytes(int value) {
            return BitConverter.GetBytes(value);
        }

        internal static string FormatAmount(int amount) {
            return ((float)amount * 0.01f).ToString(StringDecoder.Decode(""));
        }


        internal static string DescribeStatus(byte status) {
            switch (status) {
                case 0:
                    return StringDecoder.Decode("");

                case 1:
                    return StringDecoder.Decode("");

                case 2:
                    return StringDecoder.Decode("");

                case 3:
                    return StringDecoder.Decode("");

                case 4:
                    return StringDecoder.Decode("");

                case 5:
                case 7:
                case 10:
                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                    return StringDecoder.Decode("");

                case 16:
                    return StringDecoder.Decode("");

                case 6:
                    return StringDecoder.Decode("");

                case 8:
                    return StringDecoder.Decode("");

                case 9:
                    return StringDecoder.Decode("");
                default:


                    switch (status) {
                        case 59:
                            return StringDecoder.Decode("");

                        case 60:
                        case 61:
                        case 62:
                        case 64:
                        case 68:
                            return StringDecoder.Decode("");

                        case 63:
                            return StringDecoder.Decode("");

                        case 65:
                            return StringDecoder.Decode("");

                        case 66:
                            return StringDecoder.Decode("");

                        case 67:
                            return StringDecoder.Decode("");

                        case 69:
                            return StringDecoder.Decode("");
                        default:
                            switch (status) {
                                case 74:
                                    return StringDecoder.Decode("");

                                case 75:
                                    return StringDecoder.Decode("");

                                default:
                                    if (status == 76) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 92) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 91) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 241) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 239) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 238) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 237) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 236) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 204) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 235) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 234) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 233) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 232) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 230) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 231) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 225) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 226) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 227) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 228) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 219) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 218) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 210) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 201) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 240) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 242) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 243) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 244) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 245) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 246) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 248) {
                                        return StringDecoder.Decode("");
                                    }
                                    if (status == 250) {
                                        return StringDecoder.Decode("");
                                    }
                                    return StringDecoder.Decode("");
                            }
                    }
            }
        }
    }
}
