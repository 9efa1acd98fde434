namespace LORRIVEX.Comms.TCPIP
{
	/// <summary>
	/// 在接受客户TCP连接请求时触发
	/// </summary>
	public delegate void ConnectEventHandler(TCP_Client client, ref bool accept);
	/// <summary>
	/// 成功建立连接后触发该事件，可以根据客户端信息做一些判断，来改变TCP连接状态
	/// </summary>
	public delegate void ConnectedEventHandler(TCP_Client client);
	/// <summary>
	/// 在建立连接后完完成各项初始化工作后触发该事件
	/// </summary>
	public delegate void AfterConnectedEventHandler( TCP_Client client);
}
