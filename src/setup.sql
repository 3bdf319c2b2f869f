-- Prepares pubs on a real SQL Server for the program: Service Broker, the queue and the service.
ALTER DATABASE pubs SET ENABLE_BROKER;
GO
USE pubs;
CREATE QUEUE dbo.MyQueue;
CREATE SERVICE MyService ON QUEUE dbo.MyQueue
    ([http://schemas.microsoft.com/SQL/Notifications/PostQueryNotification]);
