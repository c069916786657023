using Android.App;
using Android.OS;
using Plugin.CurrentActivity;
using QualeTra.Interfaces;
using teltaRia.Core.Data;
using teltaRia.Core.Utils;
using teltaRia.Droid.Dependency;
using teltaRia.Pages;
using Xamarin.Forms;

namespace teltaRia.Droid
{
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            CrossCurrentActivity.Current.Activity = this;
            Forms.Init(this, savedInstanceState);

            DependencyService.Register<ILoginParameters, LoginParameters>();
            DependencyService.Register<IDeCompression, DeCompression>();
            DependencyService.Register<IWebMainDashBaseUrl, WebMainDashBaseUrl>();
            DependencyService.Register<IFileSystem, FileSystem>();
            DependencyService.Register<IAudio, AudioSound>();
            DependencyService.Register<IPinCreator, PinCreator>();
            DependencyService.Register<IPrintDesign, PrintDesign>();
            DependencyService.Register<IShare, ShareAndroid>();
            DependencyService.Register<ITextToPDF, TextToPDF>();
            DependencyService.Register<IImageResize, ImageResize>();
            DependencyService.Register<IAvatarCreator, AvatarCreator>();
            DependencyService.Register<IPhoneDialer, PhoneDialer>();
            DependencyService.Register<INavigationApp, NavigationApp>();
            DependencyService.Register<IGenerateBarcode, GenerateBarcode>();
            DependencyService.Register<IKeyboardEvents, KeyboardEvents>();

            LoadApplication(new AppVALVIVIO());
            StartService(new Android.Content.Intent(this, typeof(LocalBackgroundService)));
        }
    }
}
