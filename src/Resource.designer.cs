#pragma warning disable 1591

namespace SelsaRo {
    
    
    /// <summary>
    /// Enthält Verweise auf alle Ressourcen in der Anwendung
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.2.120")]
    public partial class Resource {
        public partial class Color {
            static Color() {
                Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
            private Color() {
            }
        }
        
        public partial class Style
        {
            static Style() { Android.Runtime.ResourceIdManager.UpdateIdValues(); }
            private Style() { }
        }
        
        public partial class Styleable {
            
            private Styleable() {
            }
        }
        
        public partial class Xml {
            
            // aapt resource value: 0x7f130000
            public const int device_filter = 2131951616;
            
            /// <summary>
            /// Static constructor refreshes the generated id values on first use, so these
            /// constants match the ids resolved at runtime.
            /// </summary>
            static Xml() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
            
            private Xml() {
            }
        }
        
        public partial class Drawable {
            // aapt resource value: 0x7f070058
            public const int btn_red = 2131165272;
        
            // aapt resource value: 0x7f070099
            public const int ic_notification = 2131165337;
        
            static Drawable() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
        
            private Drawable() {
            }
        }
    
        public partial class Id {
            // aapt resource value: 0x7f080000
            public const int APIHostTextBox = 2131230720;
        
            // aapt resource value: 0x7f080001
            public const int ClearResponseButton = 2131230721;
        
            // aapt resource value: 0x7f080002
            public const int ClearTagButton = 2131230722;
        
            // aapt resource value: 0x7f080003
            public const int CloseButton = 2131230723;
        
            // aapt resource value: 0x7f080004
            public const int ForceButton = 2131230724;
        
            // aapt resource value: 0x7f080005
            public const int PreAuthButton = 2131230725;
        
            // aapt resource value: 0x7f080006
            public const int PreAuthCompButton = 2131230726;
        
            // aapt resource value: 0x7f080007
            public const int RefundButton = 2131230727;
        
            // aapt resource value: 0x7f080008
            public const int ResponseTextBox = 2131230728;
        
            // aapt resource value: 0x7f080009
            public const int SaleButton = 2131230729;
        
            // aapt resource value: 0x7f08000a
            public const int SelectScaleButton = 2131230730;
        
            // aapt resource value: 0x7f08000b
            public const int SettlementButton = 2131230731;
        
            // aapt resource value: 0x7f08000c
            public const int StartButton = 2131230732;
        
            // aapt resource value: 0x7f08000d
            public const int TagDataTextBox = 2131230733;
        
            // aapt resource value: 0x7f08000e
            public const int TerminalIPTextBox = 2131230734;
        
            // aapt resource value: 0x7f08000f
            public const int TerminalPortTextBox = 2131230735;
        
            // aapt resource value: 0x7f080010
            public const int TestAPIButton = 2131230736;
        
            // aapt resource value: 0x7f080011
            public const int TestButton = 2131230737;
        
            // aapt resource value: 0x7f080012
            public const int VoidButton = 2131230738;
        
            // aapt resource value: 0x7f080013
            public const int lockStatus = 2131230739;
        
            // aapt resource value: 0x7f080014
            public const int versionText = 2131230740;
        
            static Id() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
        
            private Id() {
            }
        }
    
        public partial class Layout {
            // aapt resource value: 0x7f0b0000
            public const int activity_main = 2131427328;
        
            // aapt resource value: 0x7f0b0001
            public const int activity_test = 2131427329;
        
            // aapt resource value: 0x7f0b0002
            public const int support_simple_spinner_dropdown_item = 2131427330;
        
            static Layout() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
        
            private Layout() {
            }
        }
    
        public partial class Menu {
            // aapt resource value: 0x7f0c0000
            public const int menu_main = 2131492864;
        
            // aapt resource value: 0x7f0c0001
            public const int mymenu = 2131492865;
        
            static Menu() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
        
            private Menu() {
            }
        }
        
        public partial class Attribute {
            static Attribute() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
            
            private Attribute() {
            }
        }
        public class Boolean {
            
            // aapt resource value: 0x7f040000
            public const int abc_action_bar_embed_tabs = 2130968576;
            
            // aapt resource value: 0x7f040001
            public const int abc_config_actionMenuItemAllCaps = 2130968577;
            
            // aapt resource value: 0x7f040002
            public const int mtrl_btn_textappearance_all_caps = 2130968578;
            
            static Boolean() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
            
            private Boolean() {
            }
        }
    }
}
#pragma warning restore 1591
