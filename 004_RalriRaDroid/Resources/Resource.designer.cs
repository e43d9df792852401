// Made by Debian's aapt (apt-get install aapt android-framework-res) from Resources/layout and
// Properties/AndroidManifest.xml; run in 004_RalriRaDroid with this file cut to this comment
// (aapt takes lower-case file names only, layouts get the names of their root ids back):
// T=$(mktemp -d); mkdir -p $T/res/layout; for f in Resources/layout/*.xml; do n=$(basename $f); cp $f $T/res/layout/${n,,}; done
// aapt package -f -m -J $T -M Properties/AndroidManifest.xml -S $T/res -I $(dpkg -L android-framework-res | grep framework-res.apk)
// awk 'BEGIN{print "[assembly: Android.Runtime.ResourceDesigner(\"RalriRa.Droid.Resource\", IsApplication = true)]\n\nnamespace RalriRa.Droid\n{\n    public partial class Resource\n    {"} /class (id|layout) /{k=$5; print (k=="id"?"":"\n") "        public partial class " (k=="id"?"Id":"Layout") "\n        {"} k&&/final int/{split($5,a,"="); if(k=="id")id[tolower(a[1])]=a[1]; print "            public const int " (k=="id"?a[1]:id[a[1]]) " = " a[2]} k&&/^    }/{print "        }";k=""} END{print "    }\n}"}' $T/com/ralrira/droid/R.java >> Resources/Resource.designer.cs
[assembly: Android.Runtime.ResourceDesigner("RalriRa.Droid.Resource", IsApplication = true)]

namespace RalriRa.Droid
{
    public partial class Resource
    {
        public partial class Id
        {
            public const int NativeAndroidAnalogSupportControlCell = 0x7f030000;
            public const int NativeAndroidBitfieldSupportControlCell = 0x7f030003;
            public const int NativeAndroidDigitalSupportControlCell = 0x7f030005;
            public const int NativeAndroidHeaderSupportControlCell = 0x7f030007;
            public const int NativeAndroidMultistateSupportControlCell = 0x7f030009;
            public const int NativeAndroidTextSupportControlCell = 0x7f03000b;
            public const int button_bitfield = 0x7f030004;
            public const int editText_value = 0x7f030002;
            public const int edit_text_device_name = 0x7f03000d;
            public const int edit_text_xml_name = 0x7f03000f;
            public const int spinner_single_selection = 0x7f03000a;
            public const int switch_value = 0x7f030006;
            public const int textview_device_name = 0x7f03000c;
            public const int textview_header = 0x7f030008;
            public const int textview_label = 0x7f030001;
            public const int textview_xml_name = 0x7f03000e;
        }

        public partial class Layout
        {
            public const int NativeAndroidAnalogSupportControlCell = 0x7f020000;
            public const int NativeAndroidBitfieldSupportControlCell = 0x7f020001;
            public const int NativeAndroidDigitalSupportControlCell = 0x7f020002;
            public const int NativeAndroidHeaderSupportControlCell = 0x7f020003;
            public const int NativeAndroidMultistateSupportControlCell = 0x7f020004;
            public const int NativeAndroidTextSupportControlCell = 0x7f020005;
        }
    }
}
