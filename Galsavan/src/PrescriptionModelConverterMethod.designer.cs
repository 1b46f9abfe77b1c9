namespace Galsavan
{
	using ZalvoVel;
	using ZalvoVel.Data;
	
	
			
	/// <title>PrescriptionModelConverterMethod</title>
	public enum PrescriptionModelConverterMethod
	{
	  	
	      
	          PrescriptionHasPackage = 0,
	      
	      
	          PrescriptionHasUnitOfApplication = 1,
	      
	      
	          PrescriptionHasHmv = 2,
	      
	      
	          PrescriptionDosage = 3,
	      
	      
	          MedPlanHasPackage = 4,
	      
	      
	          MedPlanType = 5,
	      
	      
	          MedPlanDosage = 6,
	      
	      
	          MedPlanPharmForm = 7,
	      
	      
	          MedPlanDosageQuantity = 8,
	      
	      
	          MedPlanHeader = 9,
	      
	      
	          PharmFormIfa = 10,
	      
	      
	          InteractionSeverities = 11,
	      
	      
	          InteractionSeverityColor = 12,
	      
	      
	          InteractionSeverityTextColor = 13,
	      
	      
	          CheckListHasItem = 14,
	      	}
}
