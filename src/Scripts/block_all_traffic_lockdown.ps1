# Locks the machine down while the tunnel is not up: one firewall rule that blocks all outbound traffic.
# AddFirewallScript runs this only when the rule WS1TunnelLockDownRule is absent; RemoveFireWallScript removes it.
New-NetFirewallRule -Name "WS1TunnelLockDownRule" -DisplayName "WS1TunnelLockDownRule" -Direction Outbound -Action Block -Enabled True
