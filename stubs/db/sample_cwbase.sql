-- Sample bureau register (orcl, cwbase10_9999) for UpdateMeter: the dictionaries that turn the plant's
-- names into codes, and the register rows of TX-1002 (an old certificate number) and TX-1003.
insert into view_jl_dw1234 (f_ejdwbh, f_sjdwmc, f_sjdwbh, f_jczdmc, f_jczdbh, f_cfddmc, f_cfddbh) values
    ('EJ0010', '采气一厂', 'SJ01', '一号集气站', 'ZD01', '进站阀组', 'DD01');
insert into view_jl_dic_cjgg (f_lbmc, f_lbbh, f_qjmc, f_qjmcbh, f_cjmc, f_cjbh, f_ggxhmc, f_ggbh, f_fw, f_qjxxbh) values
    ('流量仪表', 'LB01', '涡轮流量计', 'QJ01', '天信仪表', 'CJ01', 'TBQM-100', 'GG01', '0-100m3/h', 'XX01');
insert into jl_dic_zqddj (f_qjmc, f_zqddjbh) values ('QJ01', 'DJ01');
insert into jl_dic_clcs (f_qjmc, f_clcs, f_clcsbh) values ('QJ01', '流量', 'CS01');
insert into jl_dic_cljz (f_qjmc, f_cljzmc, f_cljzbh) values ('QJ01', '天然气', 'JZ01');
insert into jl_dic_jddw (f_jddwmc, f_jddwbh, f_syzt) values ('计量检定所', 'JD01', '1');

insert into jl_qj_jlqj (f_guid, f_djbh, f_ejdw, f_ccbh, f_zsbh, f_zt) values
    ('G-1002', '1201', 'EJ0010', 'TX-1002', 'ZS-1002-OLD', '1'),
    ('G-1003', '1202', 'EJ0010', 'TX-1003', 'ZS-1003', '1');
