[Xamarin.Forms.Xaml.XamlFilePathAttribute("Styles\\Global.xaml")]
[Xamarin.Forms.Xaml.XamlCompilationAttribute(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
public partial class Global : global::Xamarin.Forms.ResourceDictionary {
    
    public Global() {
        // Loads the styles from Global.xaml into this resource dictionary.
        this.InitializeComponent();
    }
    
    /// <summary>
    /// Reads the XAML tied to this type and applies it to this instance.
    /// </summary>
    private void InitializeComponent() {
        global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(Global));
    }
}
