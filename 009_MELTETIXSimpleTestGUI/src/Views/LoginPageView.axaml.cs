/*
 * Implements a login page user control that signs the user in through Google or Apple with the
 * OAuth authorization-code flow and then registers the result with the application's own API. Each
 * sign-in opens the provider page in the system browser and waits up to five minutes for the
 * redirect on a local HttpListener. It then exchanges the code for tokens, reads the user's
 * identity, posts it to the API and stores the returned profile under the secure-storage key
 * "user". OnInitialized reads that same entry back to choose between the logged-in and logged-out
 * panels. After login or logout, the handlers swap in a fresh LoginPageView and update the login
 * item of the main window's list box, so the new instance redraws from storage.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.VisualTree;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System.Net.Http.Json;
using Avalonia.Media.Imaging;
using System.Diagnostics;
using System.Web;
using MELTETIX.SimpleTestGUI.Utilities;
using MELTETIX.SimpleTestGUI.ViewModels;
using SoltaVo.Standard;
using Console = System.Console;

namespace MELTETIX.SimpleTestGUI.Views;

public partial class LoginPageView : UserControl
{
    /// <summary>
    /// Cached values of the stored "user" entry, filled by OnInitialized. When the entry exists,
    /// each falls back to an empty string if its property is missing, except Name, which falls back
    /// to "Anonymous". When no entry exists, they stay null.
    /// </summary>
    string Token;
    string TokenValid;
    string Name;
    string Picture;
    string Langugage;
    string Role;



    /// <summary>
    /// Both the login button and the connect button of a provider call the same handler, so
    /// connecting a further account runs the complete sign-in flow again. The lambdas await the
    /// handlers, which catch their own exceptions and show them in a message box.
    /// </summary>
    public LoginPageView()
    {
        InitializeComponent();
        GoogleLoginButton.Click += async (sender, e) => await GoogleLoginButtonOnClick(sender, e);
        AppleLoginButton.Click += async (sender, e) => await AppleLoginButtonOnClick(sender, e);
        GoogleConectButton.Click += async (sender, e) => await GoogleLoginButtonOnClick(sender, e);
        AppleConnectButton.Click += async (sender, e) => await AppleLoginButtonOnClick(sender, e);
    }

    /// <summary>
    /// Runs as async void, so every failure is caught inside and shown in a message box rather than
    /// escaping to the caller.
    /// </summary>
    protected override async void OnInitialized()
    {
        
        base.OnInitialized();
        try
        {
            // The connect buttons start hidden and are shown only by the stored flags checked
            // below, so a missing entry keeps both hidden.
            GoogleConectButton.IsVisible = false;
            AppleConnectButton.IsVisible = false;
            // The entry is loaded as dynamic, so the properties written by the login handlers are
            // resolved at run time by name. A missing property yields the fallback given after ??.
            if (SecureStorageHelper.TryLoad<dynamic>("user", out var user))
            {
                Token = (string)(user?.LoginToken ?? "");
                TokenValid = (string)(user?.LoginTokenValid ?? "");
                Name = (string)(user?.Name ?? "Anonymous"); 
                Picture = (string)(user?.Picture ?? "");
                Langugage = (string)(user?.Langugage ?? "");
                Role = (string)(user?.Role ?? "");
                // The flags hold the server's "google" and "apple" values as strings. Only the
                // exact value "0" shows the matching connect button; an empty or any other value
                // leaves it hidden.
                if (user?.Google?.ToString() == "0")
                {
                    GoogleConectButton.IsVisible = true;
                }
                if (user?.Apple?.ToString() == "0")
                {
                    AppleConnectButton.IsVisible = true;
                }
            }

            // The logged-out panel is the default. Only LocalUtils.IsLogged() switches to the
            // logged-in panel, regardless of whether a stored entry was found above.
            NotLoggedPanel.IsVisible = true;
            LoggedPanel.IsVisible = false;
            if (LocalUtils.IsLogged())
            {
                NotLoggedPanel.IsVisible = false;
                LoggedPanel.IsVisible = true;
                UserName.Text = Name;
                // The stored validity string is turned into a DateTime by
                // MyUtility.StringToDateTime. It is shown as two-digit day and month, four-digit
                // year and 24-hour time, for example 07.03 with hours and minutes such as 09:05.
                ValidUntil.Text ="Přihlášení platné do:"+ MyUtility.StringToDateTime(TokenValid).ToString("dd.MM.yyyy HH:mm");
                // The inner try keeps a broken picture from reaching the outer catch. A bad image
                // is only written to the console, and the name and validity stay shown.
                try
                {
                    if (!string.IsNullOrEmpty(Picture))
                    {
                        // Picture holds the image as Base64 text, which the Google handler
                        // produces from the downloaded bytes. A null bitmap leaves the ellipse
                        // with its default fill.
                        var bitmap = LocalUtils.BitmapFromBase64(Picture);
                        if (bitmap is not null)
                        {
                            var brush = new ImageBrush(bitmap)
                            {
                                Stretch = Stretch.UniformToFill
                            };
                            AvatarEllipse.Fill = brush;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error loading profile image: {ex.Message}");
                }
            }
        }
        catch(Exception ex)
        {
            await LocalUtils.MessageBox("Chyba", ex.ToString(), ButtonEnum.Ok, Icon.Error);
        }
    }

    /// <summary>
    /// Performs the Google sign-in. The steps are: the browser consent page, a loopback redirect on
    /// port 5000, exchange of the code for an access token, reading the userinfo endpoint and the
    /// picture, posting the identity to "auth/google", and saving the server's answer.
    /// </summary>
    private async Task GoogleLoginButtonOnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var clientId = "<GOOGLE_CLIENT_ID>";
            // Google sends the code back to this address, so it must equal the listener prefix
            // below and the redirect_uri sent in the token request.
            var redirectUri = "http://localhost:5000/"; 
            var scope = "openid profile email";

            // 32 random bytes give a 64-character hexadecimal state value. The redirect must
            // return the same value, or the code is rejected further down.
            var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

            // access_type=offline and prompt=consent ask Google to show the consent screen each
            // time and to allow a refresh token. The scope requests the identity, profile and
            // e-mail data read later from userinfo.
            var authUrl = HostSettings.Url("https://accounts.google.com/o/oauth2/v2/auth") + "?" +
                          $"response_type=code&client_id={Uri.EscapeDataString(clientId)}" +
                          $"&redirect_uri={Uri.EscapeDataString(redirectUri)}" +
                          $"&scope={Uri.EscapeDataString(scope)}" +
                          $"&state={Uri.EscapeDataString(state)}" +
                          $"&access_type=offline&prompt=consent";
            // The listener is started before the browser is launched, so the redirect cannot
            // arrive before anyone is listening. The using declaration disposes it when the method
            // ends.
            using var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:5000/");
            listener.Start();
            // UseShellExecute is needed for a URL to open in the default browser instead of being
            // run as a program.
            Process.Start(new ProcessStartInfo
            {
                FileName = authUrl,
                UseShellExecute = true
            });
            var contextTask = listener.GetContextAsync();
            // Only the first request to the listener is handled. If five minutes pass first, the
            // timeout branch runs instead.
            if (await Task.WhenAny(contextTask, Task.Delay(TimeSpan.FromMinutes(5))) == contextTask)
            {
                var context = await contextTask;
                var googleQuery = System.Web.HttpUtility.ParseQueryString(context.Request.Url.Query);
                var code = googleQuery.Get("code");
                var receivedState = googleQuery.Get("state");
                // The browser gets its closing page before the code is checked, so the tab is
                // answered even when the sign-in then fails.
                var responseString = "<html><body><h1>Přihlášení dokončeno. Zavřete prosím okno.</h1></body></html>";
                var buffer = Encoding.UTF8.GetBytes(responseString);
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.ContentEncoding = Encoding.UTF8;
                context.Response.ContentLength64 = buffer.Length;
                await context.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                context.Response.OutputStream.Close();
                // A missing code or a state differing from the one generated above stops the flow
                // before any token request.
                if (string.IsNullOrEmpty(code) || state != receivedState)
                {
                    await LocalUtils.MessageBox("Chyba", "Chyba: nedostal jsem autorizační kód", ButtonEnum.Ok, Icon.Error);
                }
                else
                {
                    using var client = new HttpClient();
                    // The token request repeats the same redirect_uri as the authorization
                    // request, as the authorization-code grant requires.
                    var tokenRequest = new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        { "code", code },
                        { "client_id", clientId },
                        { "client_secret", "<GOOGLE_CLIENT_SECRET>" },
                        { "redirect_uri", redirectUri },
                        { "grant_type", "authorization_code" }
                    });
                    var tokenResponse = await client.PostAsync(HostSettings.Url("https://oauth2.googleapis.com/token"), tokenRequest);
                    var tokenJsonString = await tokenResponse.Content.ReadAsStringAsync();
                    // A body that is not valid JSON throws here and ends in the outer catch. A
                    // valid body without access_token falls to the else branch, which shows the
                    // raw JSON.
                    var tokenJson = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(tokenJsonString);
                    if (tokenJson.TryGetValue("access_token", out var accessTokenElement))
                    {
                        var accessToken = accessTokenElement.GetString();
                        // The bearer header is set on the client's default headers, so it goes
                        // with the userinfo call and also with the picture download below.
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                        var userInfoJsonString = await client.GetStringAsync(HostSettings.Url("https://www.googleapis.com/oauth2/v2/userinfo"));
                        JObject userInfoJson = JObject.Parse(userInfoJsonString);
                        string? profileImageBase64 = null;
                        // The picture is optional. A failed or non-success download leaves
                        // profileImageBase64 null, and the login still continues without an image.
                        if (!string.IsNullOrEmpty(userInfoJson["picture"]?.ToString()))
                        {
                            try
                            {
                                var pictureResponse = await client.GetAsync(userInfoJson["picture"]?.ToString());
                                if (pictureResponse.IsSuccessStatusCode)
                                {
                                    var imageBytes = await pictureResponse.Content.ReadAsByteArrayAsync();
                                    profileImageBase64 = Convert.ToBase64String(imageBytes);
                                }
                            }
                            catch (Exception exImg)
                            {
                                Console.WriteLine($"Error downloading profile image: {exImg.Message}");
                            }
                        }
                        // The anonymous object is serialized with the lower-case property names
                        // email, name, id and picture, which form the body posted to the API.
                        var dataToSend = JsonSerializer.Serialize(
                            new
                            {
                                email = userInfoJson["email"]?.ToString(),
                                name = userInfoJson["name"]?.ToString() ?? null,
                                id = userInfoJson["id"]?.ToString(),
                                picture = profileImageBase64
                            }
                        );
                        // The API answer is indexed by key. A non-empty "error" value is shown to
                        // the user and nothing is saved.
                        var response = await HttpApiClientHelper.SendRequestAsync("auth/google", HttpMethod.Post, dataToSend.ToString());
                        if (!string.IsNullOrEmpty(response?["error"]?.ToString()))
                        {
                            await LocalUtils.MessageBox("Chyba", response?["error"]?.ToString()??"chyba(13)", ButtonEnum.Ok, Icon.Error);
                        }
                        else
                        {
                            // The property names written here are those that OnInitialized reads
                            // back. Every missing key becomes an empty string, except
                            // RoleMeltetix, which becomes "0".
                            SecureStorageHelper.Save("user", new
                            {
                                Role = response?["role"]?.ToString() ?? "",
                                RoleMeltetix = response?["role_meltetix"]?.ToString() ?? "0",
                                LoginToken = response?["login_token"]?.ToString() ?? "",
                                LoginTokenValid = response?["login_token_valid"]?.ToString() ?? "",
                                Name = response?["name"]?.ToString() ?? "",
                                Picture = response?["picture"]?.ToString() ?? "",
                                Langugage = response?["jazyk"]?.ToString() ?? "",
                                Google = response?["google"]?.ToString() ?? "",
                                Apple = response?["apple"]?.ToString() ?? ""
                            });
                            // The UI update only happens in a classic desktop lifetime. Elsewhere
                            // the data is saved but the page is not refreshed until it is
                            // recreated.
                            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime app)
                            {
                                var mainWindow = app.MainWindow;
                                var contentControl = mainWindow?.FindControl<ContentControl>("MainContent");
                                if (contentControl != null)
                                {
                                    // A new instance is created so that its OnInitialized reads
                                    // the entry just saved and shows the logged-in panel with
                                    // name, validity and picture.
                                    contentControl.Content = new LoginPageView();
                                }
                                var listBox = mainWindow?.FindControl<ListBox>("MainListBox");
                                // The login entry of the navigation list is found by its
                                // view-model type, not by position.
                                var loginListItem = listBox?.Items.OfType<ListItemTemplate>().FirstOrDefault(x => x.ModelType == typeof(LoginPageViewModel));
                                if (loginListItem != null && listBox != null)
                                {
                                    int index = listBox.Items.IndexOf(loginListItem);
                                    // ContainerFromIndex returns a container only for an item
                                    // whose visual has been generated. If it has not been, every
                                    // lookup below gives null and the list item is left unchanged.
                                    var listBoxItem = listBox.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;
                                    // The three parts are looked up by name among the container's
                                    // visual descendants: the avatar ellipse, the logged-out icon
                                    // and the label.
                                    Ellipse? shape = listBoxItem?.GetVisualDescendants().OfType<Ellipse>().FirstOrDefault(x => x.Name == "ForLoggedUser");

                                    Avalonia.Controls.PathIcon? pathIconControl = listBoxItem?.GetVisualDescendants().OfType<PathIcon>().FirstOrDefault(x => x.Name == "ForUnloggedUser");
                                    Avalonia.Controls.TextBlock? listBoxLabel = listBoxItem?.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(x => x.Name == "ListBoxLabel");
                                    if (pathIconControl != null)
                                    {
                                        pathIconControl.IsVisible = false;
                                    }
                                    if (listBoxLabel != null)
                                    {
                                        listBoxLabel.Text = "Přihlášený uživatel";
                                    }
                                  
                                    if (shape != null)
                                    {
                                        shape.IsVisible = true;
                                        // The avatar comes from LocalUtils.GetUserPicture(), so it
                                        // reflects whatever that helper reads, not the
                                        // profileImageBase64 variable above.
                                        var brush = new ImageBrush(LocalUtils.GetUserPicture())
                                        {
                                            Stretch = Stretch.UniformToFill
                                        };
                                        shape.Fill = brush;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Reached when the token response has no access_token. The raw response
                        // body is shown so the provider's error text is visible.
                        await LocalUtils.MessageBox("Chyba", $"Přihlášení úspěšné!\n\n" + tokenJsonString + ". Token selhal.",
                            ButtonEnum.Ok, Icon.Error);
                    }
                }
            }
            else
            {
                // On timeout the listener is stopped before the message box, so the port is freed
                // while the box is open.
                listener.Stop();
                await LocalUtils.MessageBox("Čas vypršel", "Nepřišlo žádné přihlášení včas.", ButtonEnum.Ok, Icon.Alert);
            }

        }
        catch(Exception ex)
        {
            await LocalUtils.MessageBox("Chyba", ex.ToString(), ButtonEnum.Ok, Icon.Error);
        }
    }

    /// <summary>
    /// Performs the Apple sign-in. It opens Apple's authorization page and waits up to five minutes
    /// for a request on port 5005. It then builds a client secret from the embedded key, exchanges
    /// the code for an id_token, and reads e-mail and subject from its claims. Finally it posts
    /// them to "auth/apple" and saves the answer in the same shape as the Google flow.
    /// </summary>
    private async Task AppleLoginButtonOnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var clientId = "<APPLE_SERVICE_ID>";
            var redirectUri = "https://www.vendor.example/callback-apple-signin";
            // Apple returns name and e-mail only as requested here, and with form_post the result
            // is posted to the redirect URI rather than appended to it.
            var scope = "name email";

            // A fresh GUID per attempt serves as the state value that the incoming request must
            // echo back.
            var state = Guid.NewGuid().ToString();

            var authUrl = HostSettings.Url("https://appleid.apple.com/auth/authorize") + "?" +
                          $"response_type=code&client_id={Uri.EscapeDataString(clientId)}&response_mode=form_post" +
                          $"&redirect_uri={Uri.EscapeDataString(redirectUri)}" +
                          $"&scope={Uri.EscapeDataString(scope)}" +
                          $"&state={Uri.EscapeDataString(state)}";

            using var listener = new HttpListener();
            // The prefix accepts any host name on port 5005, while the redirect URI above points
            // elsewhere. The request reaching this listener therefore has to carry the result on
            // to it.
            listener.Prefixes.Add("http://*:5005/");
            listener.Start();

            Process.Start(new ProcessStartInfo
            {
                FileName = authUrl,
                UseShellExecute = true
            });

            var contextTask = listener.GetContextAsync();
            if (await Task.WhenAny(contextTask, Task.Delay(TimeSpan.FromMinutes(5))) == contextTask)
            {
                var context = await contextTask;
                // Code, state and the optional first and last name are all read from the query
                // string of that single request; no request body is read.
                var query = System.Web.HttpUtility.ParseQueryString(context?.Request?.Url?.Query ?? "");
                var code = query.Get("code");
                var receivedState = query.Get("state");

                // Získání jména a příjmení ze strany serveru, pokud je předáno (např. jako parametr)
                var jmeno = query.Get("firstName") ?? "";
                var prijmeni = query.Get("lastName") ?? "";

                var responseString = "<html><body><h1>Přihlášení dokončeno. Zavřete prosím okno.</h1></body></html>";
                var buffer = Encoding.UTF8.GetBytes(responseString);
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.ContentEncoding = Encoding.UTF8;
                context.Response.ContentLength64 = buffer.Length;
                await context.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                context.Response.OutputStream.Close();

                // On a missing code or a state mismatch the method returns at once, and the using
                // declaration then disposes the listener.
                if (string.IsNullOrEmpty(code) || state != receivedState)
                {
                    await LocalUtils.MessageBox("Chyba", "Nepodařilo se získat autorizační kód.", ButtonEnum.Ok, Icon.Error);
                    return;
                }

                // The private key text is read from an embedded resource. Together with team id,
                // service id and key id, it is passed to AppleDeveloperHelper.CreateClientSecret,
                // which produces a new client secret on each login.
                var applePrivateKeyPem = LocalUtils.ReadEmbeddedTextFile("MELTETIX.SimpleTestGUI.data.AuthKey.p8"); // Váš privátní klíč
                var keyId = "<APPLE_KEY_ID>"; // Vaše Key ID
                var teamId = "<APPLE_TEAM_ID>"; // Váš Team ID
                var newClientSecret = AppleDeveloperHelper.CreateClientSecret(teamId, clientId, keyId, applePrivateKeyPem);

                var tokenRequestContent = new Dictionary<string, string>
                {
                    { "client_id", clientId },
                    { "client_secret", newClientSecret },
                    { "code", code },
                    { "grant_type", "authorization_code" },
                    { "redirect_uri", redirectUri }
                };

                using (var client = new HttpClient())
                {
                    // Nastavte hlavičky podle SDK: Accept trigger na application/json
                    client.DefaultRequestHeaders.Accept.Clear();
                    // The Accept header asks the token endpoint for a JSON answer.
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    var tokenResponse = await client.PostAsync(HostSettings.Url("https://appleid.apple.com/auth/token"), new FormUrlEncodedContent(tokenRequestContent));
                    var tokenJsonString = await tokenResponse.Content.ReadAsStringAsync(); // Přečte tělo jen jednou
                    var tokenJson = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(tokenJsonString);

                    // A non-success status is only logged. The body is still searched for
                    // id_token, so an error body leads to the id_token-missing message further
                    // down.
                    if (!tokenResponse.IsSuccessStatusCode)
                    {
                        Console.WriteLine($"HTTP Error: {(int)tokenResponse.StatusCode} {tokenResponse.ReasonPhrase}");
                    }

                    if (tokenJson.TryGetValue("id_token", out var idTokenElement))
                    {
                        // Nyní načteme id_token, nebo access_token pokud by to bylo potřeba jinak
                        var idToken = idTokenElement.GetString();
                        var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                        // The id_token is parsed into its claims, from which the e-mail and the
                        // subject ("sub") are taken; sub becomes the id sent to the API.
                        var apiResponse = handler.ReadJwtToken(idToken);
                        var email = apiResponse.Claims.FirstOrDefault(c => c.Type == "email")?.Value;
                        var sub = apiResponse.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                        // The name falls back to the e-mail only when both parts are empty.
                        // Otherwise the two parts are joined with a space, so a first name "X"
                        // with no last name gives "X " with a trailing space.
                        var dataToSend = JsonSerializer.Serialize(
                            new
                            {
                                email = email,
                                name = (string.IsNullOrEmpty(jmeno) && string.IsNullOrEmpty(prijmeni)) ? email : jmeno + " " + prijmeni,
                                id = sub,
                                picture = ""
                            }
                        );

                        var response = await HttpApiClientHelper.SendRequestAsync("auth/apple", HttpMethod.Post, dataToSend.ToString());
                        // A null answer gets its own message naming the e-mail. A non-empty
                        // "error" key is shown as is; anything else is saved.
                        if (response == null)
                        {
                            await LocalUtils.MessageBox("Chyba", "Nepodařilo se ověřit uživatele \"" + email + "\" na aplikačním serveru MELTETIX Group! Kontaktujte podporu.", ButtonEnum.Ok, Icon.Error);
                        }
                        else if (!string.IsNullOrEmpty(response?["error"]?.ToString()))
                        {
                            await LocalUtils.MessageBox("Chyba", response?["error"]?.ToString(), ButtonEnum.Ok, Icon.Error);
                        }
                        else
                        {
                            // Saved in the same shape as the Google flow, so OnInitialized and the
                            // connect-button flags read it identically.
                            SecureStorageHelper.Save("user", new
                            {
                                Role = response?["role"]?.ToString() ?? "",
                                RoleMeltetix = response?["role_meltetix"]?.ToString() ?? "0",
                                LoginToken = response?["login_token"]?.ToString() ?? "",
                                LoginTokenValid = response?["login_token_valid"]?.ToString() ?? "",
                                Name = response?["name"]?.ToString() ?? "",
                                Picture = response?["picture"]?.ToString() ?? "",
                                Langugage = response?["jazyk"]?.ToString() ?? "",
                                Google = response?["google"]?.ToString() ?? "",
                                Apple = response?["apple"]?.ToString() ?? ""
                            });
                            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime app)
                            {
                                var mainWindow = app.MainWindow;
                                var contentControl = mainWindow?.FindControl<ContentControl>("MainContent");
                                if (contentControl != null)
                                {
                                    // As in the Google flow, a new instance rereads the saved
                                    // entry and shows the logged-in panel; the list item is
                                    // updated the same way below.
                                    contentControl.Content = new LoginPageView();
                                }
                                var listBox = mainWindow?.FindControl<ListBox>("MainListBox");
                                var loginListItem = listBox?.Items.OfType<ListItemTemplate>().FirstOrDefault(x => x.ModelType == typeof(LoginPageViewModel));
                                if (loginListItem != null && listBox != null)
                                {
                                    int index = listBox.Items.IndexOf(loginListItem);
                                    var listBoxItem = listBox.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;
                                    Ellipse? shape = listBoxItem?.GetVisualDescendants().OfType<Ellipse>().FirstOrDefault(x => x.Name == "ForLoggedUser");

                                    PathIcon? pathIconControl = listBoxItem?.GetVisualDescendants().OfType<PathIcon>().FirstOrDefault(x => x.Name == "ForUnloggedUser");
                                    TextBlock? listBoxLabel = listBoxItem?.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(x => x.Name == "ListBoxLabel");
                                    if (pathIconControl != null)
                                    {
                                        pathIconControl.IsVisible = false;
                                    }
                                    if (listBoxLabel != null)
                                    {
                                        listBoxLabel.Text = "Přihlášený uživatel";
                                    }

                                    if (shape != null)
                                    {
                                        shape.IsVisible = true;
                                        var brush = new ImageBrush(LocalUtils.GetUserPicture())
                                        {
                                            Stretch = Stretch.UniformToFill
                                        };
                                        shape.Fill = brush;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Reached whenever the token response lacks id_token, including the
                        // non-success responses logged above.
                        await LocalUtils.MessageBox("Chyba", "Chyba při získání tokenu od Apple.", ButtonEnum.Ok, Icon.Error);
                    }
                }
            }
            else
            {
                await LocalUtils.MessageBox("Čas vypršel", "Nepřišlo žádné přihlášení včas.", ButtonEnum.Ok, Icon.Alert);
            }

            // Stops the listener after both the completed and the timed-out path. The early return
            // and any exception rely on the using disposal instead.
            listener.Stop();
        }
        catch (Exception ex)
        {
            await LocalUtils.MessageBox("Chyba", ex.ToString(), ButtonEnum.Ok, Icon.Error);
        }
    }

    /// <summary>
    /// Logs out by deleting the stored "user" entry, recreating the page so its OnInitialized finds
    /// no profile, and reversing the list-item changes made on login.
    /// </summary>
    private void LogoutButton_OnClick(object? sender, RoutedEventArgs e)
    {
        SecureStorageHelper.Delete("user");
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime app)
        {
            var mainWindow = app.MainWindow;
            var contentControl = mainWindow?.FindControl<ContentControl>("MainContent");
            if (contentControl != null)
            {
                // The new instance starts with the connect buttons hidden and the logged-out panel
                // shown, unless LocalUtils.IsLogged() still reports a login.
                contentControl.Content = new LoginPageView();
            }
            var listBox = mainWindow?.FindControl<ListBox>("MainListBox");
            if (listBox != null)
            {
                var loginListItem = listBox?.Items.OfType<ListItemTemplate>().FirstOrDefault(x => x.ModelType == typeof(LoginPageViewModel));
                if (loginListItem != null)
                {
                    int index = listBox.Items.IndexOf(loginListItem);
                    // As on login, the container exists only if the item's visual has been
                    // generated; otherwise the icon, label and avatar are left as they were.
                    var listBoxItem = listBox.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;
                    Ellipse? shape = listBoxItem?.GetVisualDescendants().OfType<Ellipse>().FirstOrDefault(x => x.Name == "ForLoggedUser");

                    PathIcon? pathIconControl = listBoxItem?.GetVisualDescendants().OfType<PathIcon>().FirstOrDefault(x => x.Name == "ForUnloggedUser");
                    TextBlock? listBoxLabel = listBoxItem?.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(x => x.Name == "ListBoxLabel");
                    if (pathIconControl != null)
                    {
                        // Restores the logged-out look: the icon is shown again, the label text is
                        // reset, and the avatar ellipse is hidden with its image brush removed.
                        pathIconControl.IsVisible = true;
                    }
                    if (listBoxLabel != null)
                    {
                        listBoxLabel.Text = "Přihlášení";
                    }

                    if (shape != null)
                    {
                        shape.IsVisible = false;
                        shape.Fill = null;
                    }
                }
            }
        }
    }
}
