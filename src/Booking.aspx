<%@ Page Language="C#" AutoEventWireup="true" Inherits="ChannelManagerPortal.Booking" %>
<form id="form1" runat="server"></form>
