using System.Net.Http;
using System.Windows;

namespace NetworkQualification.Client;

public partial class WhenIWorkConnectionWindow : Window
{
    private readonly HttpClient _http;

    public WhenIWorkConnectionWindow()
    {
        // Redirects and cookies are off, and responses are capped at 1 MiB, so each request stands
        // alone and stays bounded.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 1024 * 1024 };
        InitializeComponent();
        Loaded += (_, _) => EmailBox.Focus();
        // The client belongs to this window and is disposed when it closes.
        Closed += (_, _) => _http.Dispose();
    }

    private void Test_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("Test_Click is filled by issue 8.");

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
