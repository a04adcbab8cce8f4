// Stand-in for the install-attribution client. conversionData stays null until the attribution
// answer is set.
public class AppsFlyerManager : Singleton<AppsFlyerManager>
{
	public class ConversionData
	{
		public string campaign;
		public string media_source;
	}

	public ConversionData conversionData;
}
