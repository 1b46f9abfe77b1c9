namespace Galsavan
{
	using ZalvoVel;
	using ZalvoVel.Data;
	
	
			
	/// <title>PrescriptionItemType</title>
	public enum PrescriptionItemType
	{
	  	
	      
	          Product = 0,
	      
	      
	          DiGA = 1,
	      	}
}
