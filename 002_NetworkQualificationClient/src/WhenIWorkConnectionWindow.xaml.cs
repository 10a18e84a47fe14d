/*
 * Tests When I Work credentials by posting the email and password with the developer key to the
 * public login endpoint. It shows the signed-in person's name, or a message for each failure, in
 * ResultText. The inputs are disabled during the request and re-enabled in finally. One HttpClient
 * lives as long as the window and is disposed when it closes.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;

namespace NetworkQualification.Client;

public partial class WhenIWorkConnectionWindow : Window
{
    private readonly HttpClient _http;

    public WhenIWorkConnectionWindow()
    {
        // Redirects are not followed, so a 3xx answer is not a success and shows the generic "HTTP
        // nnn" message. Responses are buffered up to 1 MiB.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 1024 * 1024 };
        InitializeComponent();
        Loaded += (_, _) => EmailBox.Focus();
        Closed += (_, _) => _http.Dispose();
    }

    /// <summary>
    /// Signs in to When I Work's public login service with the developer key and says who signed
    /// in. Async void as a WPF handler, so every failure is answered in ResultText.
    /// </summary>
    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        // Email and key are trimmed, but the password is checked and sent exactly as typed.
        if (email.Length == 0 || PasswordBox.Password.Length == 0 || DeveloperKeyBox.Password.Trim().Length == 0)
        {
            ResultText.Text = "Enter the email, password and developer key.";
            return;
        }

        // Blocks a second click while a request is in flight.
        CredentialsPanel.IsEnabled = TestButton.IsEnabled = false;
        Progress.Visibility = Visibility.Visible;
        ResultText.Text = "Signing in to When I Work...";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.login.wheniwork.com/login")
            {
                Content = JsonContent.Create(new { email, password = PasswordBox.Password }),
            };
            request.Headers.Add("W-Key", DeveloperKeyBox.Password.Trim());
            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                ResultText.Text = response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized or HttpStatusCode.BadRequest => "When I Work did not accept the email or password.",
                    HttpStatusCode.Forbidden => "When I Work refused the developer key.",
                    HttpStatusCode.TooManyRequests => "Too many attempts. Wait a minute and try again.",
                    _ => $"When I Work could not sign in (HTTP {(int)response.StatusCode}).",
                };
                return;
            }

            // The answer is a person with the session token; its name says who signed in.
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // Accepts the person either nested under "person" or as the root object itself.
            var person = body.RootElement.TryGetProperty("person", out var found) ? found : body.RootElement;
            // Without a token at either level, the answer is treated as unconfirmed via the
            // JsonException handler.
            if (!body.RootElement.TryGetProperty("token", out _) && !person.TryGetProperty("token", out _))
                throw new JsonException();
            // A first_name or last_name that is not a JSON string makes GetString throw
            // InvalidOperationException, which is also reported as unconfirmed.
            var name = string.Join(' ', new[] { "first_name", "last_name" }
                .Select(field => person.TryGetProperty(field, out var value) ? value.GetString() : null)
                .Where(value => !string.IsNullOrWhiteSpace(value)));
            ResultText.Text = $"Signed in to When I Work as {(name.Length > 0 ? $"{name} ({email})" : email)}.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // TaskCanceledException here also covers the 20-second timeout.
            ResultText.Text = "Could not reach When I Work. Check the internet connection and try again.";
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            ResultText.Text = "When I Work answered, but the sign-in could not be confirmed.";
        }
        finally
        {
            CredentialsPanel.IsEnabled = TestButton.IsEnabled = true;
            Progress.Visibility = Visibility.Collapsed;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
