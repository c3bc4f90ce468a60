namespace Allevik.Platform.Server;

// Campaign and reward services the server registers.
internal sealed class CampaignService;
internal sealed class BirthdayCampaignApi;
internal sealed class CampaignReminderWorker;
internal sealed class TelsarenRewardService;
internal sealed class TelsarenWebPushFactory;
