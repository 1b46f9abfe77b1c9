namespace Galsavan
{
	using ZalvoVel;
	using ZalvoVel.Data;
	using ZalvoVel.Security;
	
	
			
	/// <title>PrescriptionItemType</title>
	public enum PrescriptionItemType
	{
	  	
	      
	          Product = 0,
	      
	      
	          DiGA = 1,
	      	}
}
