using Xunit;

// Windows Forms under Mono and the app's static state (the OCR engine, AppInfo.SiteBase,
// LabelLookup.Bundled) are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
