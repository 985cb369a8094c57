using Serilog;
using NotifyMeWhen.Models;
using NotifyMeWhen.Services;

namespace NotifyMeWhen.UI;

/// <summary>
/// Helper class for UI operations with SQL Server configurations
/// </summary>
public static class SQLServerConfigUIHelper
{
    /// <summary>
    /// Loads SQL Server configurations and populates a ComboBox with them
    /// </summary>
    /// <param name="comboBox">The ComboBox to populate</param>
    /// <param name="selectFirst">Whether to select the first item after loading (default: true)</param>
    /// <param name="showErrorMessages">Whether to show error messages to the user (default: true)</param>
    /// <returns>True if configurations were loaded successfully, false otherwise</returns>
    public static async Task<bool> LoadConfigurationsIntoComboBoxAsync(
        ComboBox comboBox,
        bool selectFirst = true,
         bool showErrorMessages = true)
    {
        try
        {
            var configurations = await SQLServerConfigurationService.LoadAllConfigurationsAsync();
            
            // Set up the ComboBox
            comboBox.DisplayMember = nameof(SQLServerConfiguration.ConfigName);
            comboBox.ValueMember = nameof(SQLServerConfiguration.Id);
            // DataSource is assigned after DisplayMember and ValueMember so the items show by name
            // from the first paint.
            comboBox.DataSource = configurations;
            
            // The null-conditional makes a null result skip both branches, leaving the binding as
            // set; selectFirst false with items leaves the ComboBox's own default selection.
            if (configurations?.Count > 0 && selectFirst)
            {
                comboBox.SelectedIndex = 0;
            }
            else if (configurations?.Count == 0)
            {
                // Clears any index the control may keep from an earlier binding, so
                // GetSelectedConfiguration answers null on an empty list.
                comboBox.SelectedIndex = -1; // No selection
            }

            return true;
        }
        catch (ApplicationException ex)
        {
            Log.Error(ex, $"Failed to load SQL Server configurations into ComboBox");
            
            if (showErrorMessages)
            {
                SOLMEVIO.Tools.MessageBoxTimed.Show(
                    ex.Message,
                    "Error",
                    3000,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"Unexpected error loading SQL Server configurations into ComboBox");
            
            if (showErrorMessages)
            {
                SOLMEVIO.Tools.MessageBoxTimed.Show(
                    "An unexpected error occurred loading configurations.",
                    "Error",
                    3000,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }

            return false;
        }
    }

    /// <summary>
    /// Loads SQL Server configurations and returns them as a list (for custom handling)
    /// </summary>
    /// <param name="showErrorMessages">Whether to show error messages to the user (default: true)</param>
    /// <returns>List of configurations, or empty list if loading failed</returns>
    public static async Task<List<SQLServerConfiguration>> LoadConfigurationsAsync(bool showErrorMessages = true)
    {
        try
        {
            return await SQLServerConfigurationService.LoadAllConfigurationsAsync();
        }
        catch (ApplicationException ex)
        {
            Log.Error(ex, $"Failed to load SQL Server configurations");
            
            if (showErrorMessages)
            {
                SOLMEVIO.Tools.MessageBoxTimed.Show(
                    ex.Message,
                    "Error",
                    3000,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            
            return [];
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"Unexpected error loading SQL Server configurations");
            
            if (showErrorMessages)
            {
                
                SOLMEVIO.Tools.MessageBoxTimed.Show(
"Failed to connect to service.",
"Error",
3000,
MessageBoxButtons.OK,
MessageBoxIcon.Error);
            }
            
            return [];
        }
    }

    /// <summary>
    /// Gets the currently selected configuration from a ComboBox
    /// </summary>
    /// <param name="comboBox">The ComboBox to get the selection from</param>
    /// <returns>The selected configuration, or null if nothing is selected</returns>
    public static SQLServerConfiguration? GetSelectedConfiguration(ComboBox comboBox)
    {
        return comboBox.SelectedItem as SQLServerConfiguration;
    }

    /// <summary>
    /// Selects a configuration in the ComboBox by its ID
    /// </summary>
    /// <param name="comboBox">The ComboBox to update</param>
    /// <param name="configId">The ID of the configuration to select</param>
    /// <returns>True if the configuration was found and selected, false otherwise</returns>
    public static bool SelectConfigurationById(ComboBox comboBox, string configId)
    {
        // Only a List bound by the load above matches; any other data source, or none, reports not
        // found.
        if (comboBox.DataSource is not List<SQLServerConfiguration> configurations)
            return false;

        var config = configurations.FirstOrDefault(c => c.Id == configId);
        
        // Records compare by value, so this is a null check: an unmatched Id leaves the current
        // selection alone.
        if (config != default)
        {
            // Assigning the same instance from the bound list is what lets the ComboBox find it;
            // an equal copy from a fresh load would not be the bound item.
            comboBox.SelectedItem = config;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Refreshes a ComboBox with the latest configurations while preserving the current selection if possible
    /// </summary>
    /// <param name="comboBox">The ComboBox to refresh</param>
    /// <param name="preserveSelection">Whether to preserve the current selection (default: true)</param>
    /// <returns>True if refresh was successful, false otherwise</returns>
    public static async Task<bool> RefreshConfigurationsAsync(ComboBox comboBox, bool preserveSelection = true)
    {
        // Stays null when not preserving, which the restore step below treats as nothing to
        // restore.
        string selectedId = null;
        
        // Store current selection ID
        if (preserveSelection)
        {
            // Captured before reloading, because replacing the DataSource discards the old
            // selection.
            var currentSelection = GetSelectedConfiguration(comboBox);
            selectedId = currentSelection?.Id;
        }

        // Reload configurations
        var success = await LoadConfigurationsIntoComboBoxAsync(comboBox, false, true);
        
        // Restore selection if requested and we have an ID
        if (success && preserveSelection && !string.IsNullOrEmpty(selectedId))
        {
            // The Id is looked up in the new list, so a profile deleted meanwhile simply leaves no
            // selection restored.
            SelectConfigurationById(comboBox, selectedId);
        }

        return success;
    }
}
