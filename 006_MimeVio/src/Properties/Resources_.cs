namespace MimeVio.Properties
{
    /// <summary>
    /// <para>Class <c>MimeVio.Properties.Resources_</c></para>
    /// </summary>
    /// <remarks>
    /// <para><c>J4N declaration :</c></para>
    /// <para><c>public class Resources_</c></para>
    /// </remarks>
    public class Resources_
    {
        public static global::java.lang.Class _class
        {
            get
            {
                return global::MimeVio.Properties.__Resources.staticClass;
            }
        }
    }
}
