/*
 * Builds the correction-source checkboxes for a Hemisphere receiver and moves their state to and
 * from the device. The receiver model decides which sources are offered and which are listed as
 * incompatible; SBAS is offered on every model. Refresh reads the included sources through a
 * JDIFFX INCLUDE query and checks only those shown, with ATLAS also needing an active
 * subscription. Save checks the subscription, then sends the differential mode, the exclude and
 * include lists, and the ATLAS-related settings, and finally expires the receiver's cached
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere;

using Devices.Configurations;
using Properties;

/// <summary>
/// Class for the <see cref="HemisphereReceiver"/> correction configuration settings.
/// </summary>
public class CorrectionConfiguration : ReceiverConfiguration
{
    /// <summary>
    /// Sources shown as checkboxes for this model; Refresh updates them and Save enables or
    /// disables them.
    /// </summary>
    private readonly IReadOnlyList<CorrectionsParameter> _allCorrectionParameters;
    private readonly CorrectionsParameter _atlasParameter;

    private readonly CorrectionsParameter _galhasParameter;
    /// <summary>
    /// Sources this model cannot use; they are never shown, and Save always sends them in the
    /// exclude list.
    /// </summary>
    private readonly IReadOnlyList<CorrectionsParameter> _incompatibleCorrectionParameters;
    private readonly ILoggerFactory _loggerFactory;

    private readonly CorrectionsParameter _sbasParameter;

    /// <summary>
    /// Initializes a new instance of the <see cref="CorrectionConfiguration"/> class.
    /// </summary>
    /// <param name="hemisphereReceiver">The <see cref="HemisphereReceiver"/> the configuration is for.</param>
    /// <param name="loggerFactory">A factory for creating loggers.</param>
    /// <exception cref="ArgumentNullException">Thrown if the <paramref name="hemisphereReceiver"/> or the <paramref name="loggerFactory"/> are <see langword="null"/>.</exception>
    public CorrectionConfiguration(HemisphereReceiver hemisphereReceiver, ILoggerFactory loggerFactory) : base(8)
    {
        this.HemisphereReceiver = hemisphereReceiver ?? throw new ArgumentNullException(nameof(hemisphereReceiver));
        this._loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        this.DisplayName = Resources.EnabledCorrectionSources;

        this._sbasParameter = new CorrectionsParameter(CorrectionSourceType.SBAS);
        this._atlasParameter = new CorrectionsParameter(CorrectionSourceType.ATLAS);
        this._galhasParameter = new CorrectionsParameter(CorrectionSourceType.GALHAS);

        var correctionParameters = new List<CorrectionsParameter>();
        var incompatibleCorrectionOptions = new List<CorrectionsParameter>();

        // GNS3M offers ATLAS but not GALHAS, GNS3H offers both, and any other model offers
        // neither.
        if (GeodeModelNames.IsGns3M(hemisphereReceiver.ReceiverModel))
        {
            correctionParameters.Add(this._atlasParameter);
            incompatibleCorrectionOptions.Add(this._galhasParameter);
        }
        else if (GeodeModelNames.IsGns3H(hemisphereReceiver.ReceiverModel))
        {
            correctionParameters.Add(this._atlasParameter);
            correctionParameters.Add(this._galhasParameter);
        }
        else
        {
            incompatibleCorrectionOptions.Add(this._atlasParameter);
            incompatibleCorrectionOptions.Add(this._galhasParameter);
        }

        correctionParameters.Add(this._sbasParameter);

        this._allCorrectionParameters = correctionParameters;
        this._incompatibleCorrectionParameters = incompatibleCorrectionOptions;

        foreach (var p in this._allCorrectionParameters)
        {
            this.Parameters.Add(p);
        }

        // The RTK note is added after every checkbox, so it appears at the end of the parameter
        // list.
        this.Parameters.Add(new DisplayTextConfigurationParameter(string.Empty)
            { DisplayText = Resources.EnabledCorrectionSourcesRtkNote });

        this.Description = this.GetDescription();
    }

    /// <summary>
    /// Gets the <see cref="HemisphereReceiver"/> the <see cref="CorrectionConfiguration"/> for.
    /// </summary>
    public HemisphereReceiver HemisphereReceiver { get; }

    /// <summary>
    /// Numbers the correction sources in the order listed, including only those this model offers.
    /// For GNS3H it gives "1. RTK", "2. ATLAS", "3. GALHAS", "4. SBAS", "5. Autonomous"; other
    /// models give RTK, SBAS, Autonomous as 1 to 3. TrimEnd drops the newline left by the last
    /// AppendLine.
    /// </summary>
    private string GetDescription()
    {
        var builder = new StringBuilder();

        builder.AppendLine(Resources.Configuration_GeodeCorrectionSourceDescription);

        var index = 0;
        builder.AppendLine($"{++index}. RTK");

        if (this._allCorrectionParameters.Contains(this._atlasParameter))
        {
            builder.AppendLine($"{++index}. ATLAS");
        }

        if (this._allCorrectionParameters.Contains(this._galhasParameter))
        {
            builder.AppendLine($"{++index}. GALHAS");
        }

        builder.AppendLine($"{++index}. SBAS");
        builder.AppendLine($"{++index}. Autonomous");
        return builder.ToString().TrimEnd();
    }

    /// <inheritdoc/>
    public override async Task Refresh(IGnssReceiver receiver)
    {
        var includeJDiffXCommand = new JDiffXCommand(JDiffXCommandTypes.INCLUDE,
            this._loggerFactory.CreateLogger<JDiffXCommand>())
        {
            FailSilently = true
        };
        // The first query uses the command's default text; if it fails, the query is retried with
        // the explicit "JDIFFX,INCLUDE" text.
        var useQueryCommand = await receiver.SendCommandWithSilentFailure(includeJDiffXCommand).ConfigureAwait(false);

        if (!useQueryCommand)
        {
            includeJDiffXCommand =
                new JDiffXCommand(JDiffXCommandTypes.INCLUDE, this._loggerFactory.CreateLogger<JDiffXCommand>(),
                    "JDIFFX,INCLUDE");
            useQueryCommand = await receiver.SendCommandWithSilentFailure(includeJDiffXCommand);
        }

        if (!useQueryCommand)
        {
            // Neither query succeeded, so the checkboxes keep their current values.
            return;
        }

        foreach (var correctionOption in this._allCorrectionParameters)
        {
            var includes = includeJDiffXCommand.IncludeDifferentialTypes.Contains(correctionOption.CorrectionOption);

            // ATLAS is reported as checked only when the receiver includes it and the subscription
            // is active.
            if (correctionOption == this._atlasParameter && includes)
            {
                includes = await this.IsAtlasSubscriptionActive();
            }

            correctionOption.IsChecked = includes;
        }
    }

    /// <inheritdoc/>
    public override async Task Save(IGnssReceiver receiver)
    {
        var hasAtlasSubscription = await this.IsAtlasSubscriptionActive();

        // This throws before any command is sent, so the receiver is left unchanged when ATLAS is
        // selected without a subscription.
        if (this._atlasParameter.IsChecked && !hasAtlasSubscription)
        {
            throw new ConfigurationWarningException("An ATLAS subscription is required to use this feature.",
                "ATLAS subscription not found", []);
        }

        // The commands are sent one at a time in this order: mode, sources, then ATLAS settings.
        // The cached configuration is expired afterwards so it is read again from the receiver.
        await this.SetDifferentialMode(this.HemisphereReceiver, hasAtlasSubscription).ConfigureAwait(false);

        await this.SetDifferentialSources(this.HemisphereReceiver).ConfigureAwait(false);

        await this.ApplyExtraConfigurations(this.HemisphereReceiver).ConfigureAwait(false);

        this.HemisphereReceiver.ExpireActiveConfiguration();
    }

    /// <summary>
    /// Subscription data is fetched only when none is cached; if it still cannot be found, the
    /// result is false.
    /// </summary>
    private async Task<bool> IsAtlasSubscriptionActive()
    {
        if (this.HemisphereReceiver.ActiveSubscription == null)
        {
            await this.HemisphereReceiver.RetrieveJkShowSubscriptionInfo();
        }

        return this.HemisphereReceiver.ActiveSubscription?.IsAtlasSubscriptionActive ?? false;
    }

    private async Task ApplyExtraConfigurations(HemisphereReceiver receiver)
    {
        // GALHAS shares the ATLAS settings, so selecting either source turns on automatic
        // frequency selection and diagnostic output.
        var shouldApplyAtlasConfigs = this._atlasParameter.IsChecked || this._galhasParameter.IsChecked;

        if (shouldApplyAtlasConfigs)
        {
            await receiver.SendAutoJFreqCommand(true).ConfigureAwait(false);

            await receiver.SendEnableAtlasDiagnosticOutput().ConfigureAwait(false);
        }
        else
        {
            await receiver.SendDisableAtlasDiagnosticOutput().ConfigureAwait(false);
        }
    }

    private async Task SetDifferentialMode(HemisphereReceiver receiver, bool hasAtlasSubscription)
    {
        // With a subscription the argument becomes ",LBAND,SAVE"; without one it becomes
        // ",WAAS,SAVE".
        var distributionType = hasAtlasSubscription ? "LBAND" : "WAAS";
        var jDiffCommand = new JDiffCommand("," + distributionType + ",SAVE",
            this._loggerFactory.CreateLogger<JDiffCommand>());

        await receiver.SendCommandWithSilentFailure(jDiffCommand).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts from every known source, then moves incompatible and unchecked ones to the disable
    /// list. For example, on GNS3M with ATLAS unchecked and SBAS checked, GALHAS and ATLAS are
    /// excluded and the rest of AllSources is included. The exclude command is sent only when the
    /// list is not empty, but the include command is always sent.
    /// </summary>
    private async Task SetDifferentialSources(HemisphereReceiver receiver)
    {
        var sourcesToEnable = JDiffXCommand.AllSources.ToList();
        var sourcesToDisable = new List<CorrectionSourceType>();
        foreach (var parameter in this._incompatibleCorrectionParameters)
        {
            sourcesToEnable.Remove(parameter.CorrectionOption);
            sourcesToDisable.Add(parameter.CorrectionOption);
        }

        foreach (var parameter in this._allCorrectionParameters)
        {
            if (!parameter.IsChecked)
            {
                sourcesToEnable.Remove(parameter.CorrectionOption);
                sourcesToDisable.Add(parameter.CorrectionOption);
            }
        }

        if (sourcesToDisable.Count > 0)
        {
            var excludeCommand = new JDiffXCommand(JDiffXCommandTypes.EXCLUDE, sourcesToDisable,
                this._loggerFactory.CreateLogger<JDiffXCommand>());
            await receiver.SendCommandWithSilentFailure(excludeCommand).ConfigureAwait(false);
        }

        var includeCommand = new JDiffXCommand(JDiffXCommandTypes.INCLUDE, sourcesToEnable,
            this._loggerFactory.CreateLogger<JDiffXCommand>());
        await receiver.SendCommandWithSilentFailure(includeCommand).ConfigureAwait(false);
        // The stored correction-match time is cleared because it was recorded under the previous
        // set of sources.
        receiver.LastCorrectionMatchTimeStamp = null;
    }
}
