using System.ServiceProcess;


namespace HARecFileRecoveryService
{
	/**
	@class Program
	@brief 프로그램의 시작 main함수가 있다.
	 */
    static class Program
    {
        /**
		@brief 프로그램 실행함수.
		 */
        static void Main()
        {
            ServiceBase[] ServicesToRun;

            ServicesToRun = new ServiceBase[] 
			{ 
				new HARecFileRecoveryService() 
			};

            // Blocks until every service stops, and works only when the service control manager
            // starts the process.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
