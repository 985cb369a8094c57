/*
 * Finds the port the web host is actually bound to, for callers that need it after start-up.
 */
namespace NotifyMeWhen
{

   using System.Net.NetworkInformation;
   using Microsoft.AspNetCore.Builder;
   using Microsoft.AspNetCore.Hosting.Server.Features;
   using Microsoft.Extensions.DependencyInjection;

   public static class ServiceHelpers
   {
      /// <summary>
      /// Parses the first address in the server's address feature and returns its port, logging
      /// that address. An empty or missing list, or any exception such as an address that does not
      /// parse as a Uri, returns Settings.x.ServiceAPIPort instead.
      /// </summary>
      public static int GetActualListeningPort(WebApplication app)
         {
         try
            {
            var serverAddresses = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features.Get<IServerAddressesFeature>();

            if (serverAddresses?.Addresses != null && serverAddresses.Addresses.Any())
               {
               var firstAddress = serverAddresses.Addresses.First();
               var uri = new Uri(firstAddress);
               Serilog.Log.Information($"Kestrel is listening on {firstAddress}");
               return uri.Port;
               }
            }
         catch (Exception ex)
            {
            Serilog.Log.Warning(ex, "Could not determine actual listening port from server features");
            }

            // Fallback to configured value
            return Settings.x.ServiceAPIPort;
         }
   }
}
