// Stand-in for the program's hidden string table, which is not part of this repository.
// It holds none of the hidden strings: where the code's logic needs a working value
// (formats, separators, file extensions, device models, a settings key) it returns one;
// every other method returns its own name, "String" + N, in place of a message.
using L1_Firmware_Update_Tool.App_Code.BusinessObject;

namespace App.Strings
{
    static class StringTable
    {
        public static string GetString0()
        {
            return "";
        }

        public static string GetString17()
        {
            return ".fmw";
        }

        public static string GetString22()
        {
            return DeviceMode.PB1000.ToString();
        }

        public static string GetString30()
        {
            return "ReplyTimeoutSeconds";
        }

        public static string GetString33()
        {
            return "String33";
        }

        public static string GetString36()
        {
            return ".dat";
        }

        public static string GetString38()
        {
            return "String38";
        }

        public static string GetString80()
        {
            return "String80";
        }

        public static string GetString81()
        {
            return "String81";
        }

        public static string GetString82()
        {
            return "String82";
        }

        public static string GetString83()
        {
            return "String83";
        }

        public static string GetString84()
        {
            return "String84";
        }

        public static string GetString85()
        {
            return "String85";
        }

        public static string GetString86()
        {
            return "String86";
        }

        public static string GetString87()
        {
            return "String87";
        }

        public static string GetString88()
        {
            return "|";
        }

        public static string GetString89()
        {
            return "String89";
        }

        public static string GetString90()
        {
            return "String90";
        }

        public static string GetString91()
        {
            return "String91";
        }

        public static string GetString92()
        {
            return "String92";
        }

        public static string GetString93()
        {
            return "String93";
        }

        public static string GetString94()
        {
            return "String94";
        }

        public static string GetString95()
        {
            return "String95";
        }

        public static string GetString96()
        {
            return "String96";
        }

        public static string GetString97()
        {
            return "String97";
        }

        public static string GetString98()
        {
            return "X";
        }

        public static string GetString99()
        {
            return "0";
        }

        public static string GetString134()
        {
            return DeviceMode.FACTORY.ToString();
        }

        public static string GetString135()
        {
            return "String135";
        }

        public static string GetString136()
        {
            return "String136";
        }

        public static string GetString137()
        {
            return "String137";
        }
    }
}
